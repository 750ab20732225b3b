/*
 * Base for monitors that update, refresh and print their readings, holding the list of labels each
 * one names its values with.
 */
using System.Text.RegularExpressions;
using TalvaNor.Utils;

namespace TalvaNor.Monitor;

public abstract class Monitor
{
    protected readonly List<string> _labels;

    protected Monitor()
    {
        _labels = new List<string>();
    }

    public abstract void Update();

    public abstract void Refresh();

    public abstract void Print();

    public abstract void UpdateNetworkOptimizations(bool enableFunctionSendingOptimizations);

    /// <summary>
    /// Appends to the existing labels, so calling it twice duplicates them.
    /// </summary>
    protected void InitLabels(List<string> raw, bool transform = false) 
    {
        if (transform)
        {
            AddTransformed(raw);
            return;
        }
        _labels.AddRange(raw);
    }

    private void AddTransformed(List<string> raw)
    {
        foreach (var item in raw)
        {
            var replaced = item.Replace(' ', '_');
            var regex = new Regex(@"[^a-zA-Z0-9]");
            // Any character outside ASCII letters and digits becomes an underscore, so "Disk C:
            // Free %" becomes "Disk_C__Free__".
            replaced = regex.Replace(replaced, "_");

            _labels.Add(replaced);
        }
    }

    /// <summary>
    /// Returns the list itself, so changes made by a caller show in this monitor.
    /// </summary>
    public List<string> Labels() => _labels;
}
