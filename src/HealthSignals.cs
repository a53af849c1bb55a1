/*
 * Nullable readings are turned into six findings, one per area, each with a level, evidence and
 * advice text. Analyze always returns them in the same fixed order. Each helper first turns a
 * missing reading into an "Unknown" finding instead of treating it as zero or as healthy.
 * Otherwise it compares the reading with the heuristic thresholds declared on HealthAdvisor. The
 * levels are "OK", "Attention", "Action" and "Unknown". Numbers are formatted by Num, so the
 * evidence text reads the same under any locale.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace PcMaintenance {
  // Honest health interpretation. Thresholds are explicitly heuristic; missing
  // measurements are unknown, not zero or healthy.
  internal sealed class HealthFinding { internal string Area,Level,Evidence,Advice; }
  /// <summary>
  /// A null field means the reading was not taken.
  /// </summary>
  internal sealed class HealthInput {
    internal double? CpuPercent,RamUsedPercent,RamAvailableGiB,DiskResponseMs,DiskQueueLength;
    internal string SystemDrive; internal double? SystemDriveFreePercent; internal int? StartupItems;
  }
  internal static class HealthAdvisor {
    /// <summary>
    /// CPU, RAM use, disk and startup readings trigger at or above their limit. Available RAM and
    /// free space trigger strictly below theirs.
    /// </summary>
    internal const double CpuAttentionPercent=85, RamAttentionPercent=90, RamActionAvailableGiB=1;
    internal const double DiskResponseAttentionMs=25, DiskQueueAttention=2;
    internal const double FreeSpaceAttentionPercent=15, FreeSpaceActionPercent=10;
    internal const int StartupAttentionItems=15;
    /// <summary>
    /// The result always has six entries, even when every reading is missing.
    /// </summary>
    internal static List<HealthFinding> Analyze(HealthInput input) {
      return new List<HealthFinding> {
        Cpu(input.CpuPercent), Memory(input.RamUsedPercent,input.RamAvailableGiB),
        DiskResponse(input.DiskResponseMs), DiskQueue(input.DiskQueueLength),
        FreeSpace(input.SystemDrive,input.SystemDriveFreePercent), Startup(input.StartupItems)
      };
    }
    private static HealthFinding Cpu(double? percent) {
      if(!percent.HasValue) return Unknown("CPU");
      // 85.0 gives Attention, and 84.9 gives OK.
      bool attention=percent.Value>=CpuAttentionPercent;
      return Row("CPU",attention?"Attention":"OK","CPU "+Num(percent.Value)+"% in this sample (heuristic attention level "+Num(CpuAttentionPercent)+"%).",
        attention?"Check the process list for the top CPU user before changing anything.":"No action needed.");
    }
    private static HealthFinding Memory(double? usedPercent,double? availableGiB) {
      // Memory is Unknown only when both readings are missing. If one is present, the finding is
      // graded on that reading alone.
      if(!usedPercent.HasValue && !availableGiB.HasValue) return Unknown("Memory");
      string level="OK";
      if(usedPercent.HasValue && usedPercent.Value>=RamAttentionPercent) level="Attention";
      // A low available-memory reading overrides the usage check. For example, 80% used with 0.5
      // GiB available gives Action, and 95% used with 2 GiB available gives Attention.
      if(availableGiB.HasValue && availableGiB.Value<RamActionAvailableGiB) level="Action";
      string evidence=(usedPercent.HasValue?"RAM "+Num(usedPercent.Value)+"% in use":"RAM use not measured")+
        (availableGiB.HasValue?", "+Num(availableGiB.Value)+" GiB available":", available RAM not measured")+".";
      return Row("Memory",level,evidence,level=="OK"?"No action needed.":"Review memory-heavy applications in the RAM monitor. Closing applications needs your confirmation.");
    }
    private static HealthFinding DiskResponse(double? milliseconds) {
      if(!milliseconds.HasValue) return Unknown("Disk response");
      // 25.0 ms already counts as Attention.
      bool attention=milliseconds.Value>=DiskResponseAttentionMs;
      return Row("Disk response",attention?"Attention":"OK","Average response "+Num(milliseconds.Value)+" ms (heuristic attention level "+Num(DiskResponseAttentionMs)+" ms).",
        attention?"Watch disk activity over several minutes; a single sample can be a short burst.":"No action needed.");
    }
    private static HealthFinding DiskQueue(double? queue) {
      if(!queue.HasValue) return Unknown("Disk queue");
      bool attention=queue.Value>=DiskQueueAttention;
      return Row("Disk queue",attention?"Attention":"OK","Average queue length "+Num(queue.Value)+" (heuristic attention level "+Num(DiskQueueAttention)+").",
        attention?"Requests are waiting for the disk; check which applications are reading or writing.":"No action needed.");
    }
    private static HealthFinding FreeSpace(string drive,double? freePercent) {
      if(!freePercent.HasValue) return Unknown("System drive free space");
      // Action is checked first. For example, 9.9% free gives Action, 12% gives Attention, and 15%
      // gives OK.
      string level=freePercent.Value<FreeSpaceActionPercent?"Action":freePercent.Value<FreeSpaceAttentionPercent?"Attention":"OK";
      // An empty drive name falls back to the generic label "System drive".
      return Row("System drive free space",level,(string.IsNullOrEmpty(drive)?"System drive":drive)+" has "+Num(freePercent.Value)+"% free.",
        level=="OK"?"No action needed.":"Use the disk analyzer to find large files. Deleting anything needs your confirmation.");
    }
    private static HealthFinding Startup(int? items) {
      if(!items.HasValue) return Unknown("Startup items");
      // 15 entries gives Attention and 14 gives OK. The count is printed as a whole number without
      // Num.
      bool attention=items.Value>=StartupAttentionItems;
      return Row("Startup items",attention?"Attention":"OK",items.Value+" startup entries found (heuristic attention level "+StartupAttentionItems+").",
        attention?"Review startup entries. Any change needs your confirmation.":"No action needed.");
    }
    /// <summary>
    /// Shared by every helper so that a missing reading always produces the same wording.
    /// </summary>
    private static HealthFinding Unknown(string area) { return Row(area,"Unknown","Not measured by Windows in this sample.","No conclusion drawn."); }
    private static HealthFinding Row(string area,string level,string evidence,string advice) { return new HealthFinding { Area=area, Level=level, Evidence=evidence, Advice=advice };
    }
    /// <summary>
    /// Prints one decimal with a dot in every culture. For example, 7 becomes "7.0" and 12.34
    /// becomes "12.3".
    /// </summary>
    private static string Num(double value) { return value.ToString("0.0",CultureInfo.InvariantCulture); }
  }
}
