/* Stand-in for ProcessMonitor.dll, the agent's native process sampler (not in the repo), built by
 * TalvaNor/TalvaNor.csproj into libProcessMonitor.so. InitProcess samples every process from
 * /proc once a second, forever, on a thread of its own; GetProcesses answers the last full sample
 * (NULL before the first) as 1000 rows of PELVATOR_PROCESS, the layout TalvaNor.Process.PELVATOR_PROCESS
 * reads; unused rows have PID 0. CPU is a percent of the whole machine, IO the KB read and written per second, memory
 * the working set and the private bytes in MB; the user is the account name. */
#include <dirent.h>
#include <pthread.h>
#include <pwd.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

#define ROWS 1000

typedef struct {
    int PID;
    int parentPID;
    float CPUUsage;
    float IOUsage;
    float MemoryUsage;
    float MemoryUsagePrivate;
    uint16_t NameProcess[260];
    uint16_t commandLineProcess[1024];
    uint16_t userNameProcess[260];
} PELVATOR_PROCESS;

typedef struct { int pid; unsigned long long ticks, io; } Counters;

static PELVATOR_PROCESS rows[2][ROWS];
static PELVATOR_PROCESS *volatile ready;
static Counters last[ROWS], now[ROWS];
static int lastCount;

static void put(uint16_t *to, int size, const char *from)
{
    int i;
    for (i = 0; i < size - 1 && from[i]; i++) to[i] = (unsigned char) from[i];
    to[i] = 0;
}

static int readFile(int pid, const char *name, char *text, int size)
{
    char path[64];
    snprintf(path, sizeof path, "/proc/%d/%s", pid, name);
    FILE *file = fopen(path, "r");
    if (!file) return -1;
    int length = (int) fread(text, 1, size - 1, file);
    fclose(file);
    text[length] = 0;
    return length;
}

static unsigned long long field(const char *text, const char *key)
{
    const char *at = strstr(text, key);
    return at ? strtoull(at + strlen(key), NULL, 10) : 0;
}

static void sample(PELVATOR_PROCESS *out, double seconds)
{
    static char text[8192];
    long pageMb = sysconf(_SC_PAGESIZE), ticksPerSecond = sysconf(_SC_CLK_TCK), cpus = sysconf(_SC_NPROCESSORS_ONLN);
    int count = 0;
    memset(out, 0, sizeof(PELVATOR_PROCESS) * ROWS);
    DIR *proc = opendir("/proc");
    struct dirent *entry;
    while (proc && count < ROWS && (entry = readdir(proc)))
    {
        int pid = atoi(entry->d_name);
        if (pid <= 0 || readFile(pid, "stat", text, sizeof text) <= 0) continue;
        PELVATOR_PROCESS *row = &out[count];
        char *open = strchr(text, '('), *close = strrchr(text, ')');
        if (!open || !close) continue;
        *close = 0;
        put(row->NameProcess, 260, open + 1);
        unsigned long utime, stime;
        int ppid;
        if (sscanf(close + 2, "%*c %d %*d %*d %*d %*d %*u %*u %*u %*u %*u %lu %lu", &ppid, &utime, &stime) != 3) continue;
        row->PID = pid;
        row->parentPID = ppid;
        now[count].pid = pid;
        now[count].ticks = utime + stime;
        now[count].io = readFile(pid, "io", text, sizeof text) > 0 ? field(text, "rchar: ") + field(text, "wchar: ") : 0;
        for (int i = 0; i < lastCount && seconds > 0; i++)
        {
            if (last[i].pid != pid) continue;
            if (now[count].ticks < last[i].ticks || now[count].io < last[i].io) break; /* a new process under an old PID */
            row->CPUUsage = (float) ((now[count].ticks - last[i].ticks) * 100.0 / ticksPerSecond / seconds / cpus);
            row->IOUsage = (float) ((now[count].io - last[i].io) / 1024.0 / seconds);
            break;
        }
        unsigned long size, resident = 0, shared = 0;
        if (readFile(pid, "statm", text, sizeof text) > 0) sscanf(text, "%lu %lu %lu", &size, &resident, &shared);
        row->MemoryUsage = (float) (resident * (double) pageMb / 1048576);
        row->MemoryUsagePrivate = (float) ((resident - shared) * (double) pageMb / 1048576);
        int length = readFile(pid, "cmdline", text, sizeof text);
        for (int i = 0; i < length - 1; i++) if (!text[i]) text[i] = ' ';
        put(row->commandLineProcess, 1024, length > 0 ? text : "");
        struct passwd user, *found = NULL;
        char names[1024];
        if (readFile(pid, "status", text, sizeof text) > 0)
            getpwuid_r((uid_t) field(text, "Uid:\t"), &user, names, sizeof names, &found);
        put(row->userNameProcess, 260, found ? found->pw_name : "");
        count++;
    }
    if (proc) closedir(proc);
    memcpy(last, now, sizeof(Counters) * count);
    lastCount = count;
}

static void *run(void *unused)
{
    struct timespec before = {0}, after;
    for (int which = 0;; which ^= 1)
    {
        clock_gettime(CLOCK_MONOTONIC, &after);
        sample(rows[which], before.tv_sec ? after.tv_sec - before.tv_sec + (after.tv_nsec - before.tv_nsec) / 1e9 : 0);
        before = after;
        ready = rows[which];
        sleep(1);
    }
    return unused;
}

static void start(void)
{
    pthread_t thread;
    if (pthread_create(&thread, NULL, run, NULL) == 0) pthread_detach(thread);
}

/* The sampling runs on a thread of its own, unknown to Mono, so that exiting the program never waits
 * for it; the caller's thread returns at once. */
void InitProcess(void)
{
    static pthread_once_t once = PTHREAD_ONCE_INIT;
    pthread_once(&once, start);
}

PELVATOR_PROCESS *GetProcesses(void)
{
    return ready;
}
