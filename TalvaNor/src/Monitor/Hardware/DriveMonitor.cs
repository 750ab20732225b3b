/*
 * Tracks the used-space percentage of each drive. The drive list is fixed at construction, and
 * each drive's name serves as its label.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using TalvaNor.Remote;

namespace TalvaNor.Monitor.Hardware;

public class DriveMonitor : Monitor
{
    private readonly DriveInfo[] _drives;
    private readonly List<double> _values;
    
    public DriveMonitor()
    {
        _drives = DriveInfo.GetDrives();
        
        // The list is pre-sized with zeros so that index i matches _drives[i]. A drive that isn't
        // ready on Update keeps its last value, or 0 if it was never read.
        _values = new List<double>(new double[_drives.Length]);
        
        var labels = _drives
            .Select(info => info.Name)
            .ToList();

        InitLabels(labels);
    }

    public override void Update()
    {
        for (var i = 0; i < _drives.Length; i++) {
            if (!_drives[i].IsReady) continue;
            
            _values[i] = Utilization(_drives[i]);
        }
    }

    public override void Refresh()
    {
        
    }

    public double Value(string label)
    {
        // Relies on the labels staying in _drives order. An unknown label gives -1, and the
        // indexing then throws.
        var index = _labels.IndexOf(label);
        return _values[index];
    }

    public override void Print()
    {
    }

    public override void UpdateNetworkOptimizations(bool enableFunctionSendingOptimizations)
    {
        // Necessary for Network Optimization, not applicable in the drive monitor
    }

    private static double Utilization(DriveInfo item)
    {
        var totalSize = item.TotalSize;
        // The arithmetic is on long values, so the percentage is truncated before it becomes a
        // double: 300 total and 100 free gives 200*100/300 = 66.
        return (totalSize - item.TotalFreeSpace) * 100 / totalSize;
    }
}
