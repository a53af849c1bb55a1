/*
 * Files are grouped as duplicates when they have the same byte size and the same hash text. Group
 * returns only groups with at least two copies and stamps each candidate with its group id. Groups
 * are listed with the most reclaimable space first. Plan takes one group and a set of selected
 * paths and decides whether removing them is allowed. It refuses empty selections, paths outside
 * the group, protected paths and any selection that would leave no copy. Sort and Filter only
 * reorder or narrow sequences for display, and neither changes a group or a selection.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;

namespace PcMaintenance {
  // Pure duplicate model: display filters and sorting cannot change which copy
  // is selected, and keep-one policy cannot be bypassed here.
  internal sealed class DuplicateCandidate { internal string Path,Name,Extension,Hash; internal long Bytes; internal DateTime Modified; internal int GroupId; }
  /// <summary>
  /// Group fills Copies in path order, ignoring case, and every copy shares the group's Bytes and
  /// Hash.
  /// </summary>
  internal sealed class DuplicateGroupInfo { internal int GroupId; internal long Bytes; internal string Hash; internal List<DuplicateCandidate> Copies=new List<DuplicateCandidate>(); }
  /// <summary>
  /// Allowed stays false unless every check in Plan passes. Remove and Keep may already be filled
  /// when the keep-one check fails.
  /// </summary>
  internal sealed class DuplicatePlanResult { internal bool Allowed; internal string Reason; internal List<string> Remove=new List<string>(), Keep=new List<string>(); internal long RecoverableBytes; }
  internal static class DuplicatePlanner {
    internal static List<DuplicateGroupInfo> Group(IEnumerable<DuplicateCandidate> files) {
      var byContent=new Dictionary<string,List<DuplicateCandidate>>(StringComparer.Ordinal);
      foreach(var f in files) {
        // Entries with no hash or a negative size are never grouped.
        if(string.IsNullOrEmpty(f.Hash) || f.Bytes<0) continue;
        // Size is part of the key, so equal hash text with different sizes stays separate. The
        // ordinal comparer makes the hash text case-sensitive.
        string key=f.Bytes+"|"+f.Hash; List<DuplicateCandidate> v;
        if(!byContent.TryGetValue(key,out v)) byContent.Add(key,v=new List<DuplicateCandidate>());
        v.Add(f);
      }
      var groups=new List<DuplicateGroupInfo>(); int id=0;
      // Buckets holding a single file are dropped. Ids are numbered before the final sort, so an
      // id does not show a group's rank.
      foreach(var bucket in byContent.Values.Where(v=>v.Count>1)) {
        id++;
        var g=new DuplicateGroupInfo { GroupId=id, Bytes=bucket[0].Bytes, Hash=bucket[0].Hash };
        // GroupId is written onto the caller's candidate objects themselves.
        foreach(var file in bucket.OrderBy(c=>c.Path,StringComparer.OrdinalIgnoreCase)) { file.GroupId=id; g.Copies.Add(file); }
        groups.Add(g);
      }
      // Ranks groups by the space freed if only one copy is kept. Three 100-byte copies score 200
      // and rank above two 150-byte copies, which score 150.
      return groups.OrderByDescending(g=>g.Bytes*(g.Copies.Count-1)).ToList();
    }
    internal static long RecoverableBytes(DuplicateGroupInfo group,IEnumerable<string> selectedPaths){
      // Only selected paths that belong to the group are counted, and keep-one is not checked
      // here. With 100-byte copies and two selected, the result is 200.
      var selected=new HashSet<string>(selectedPaths,StringComparer.OrdinalIgnoreCase);
      return group.Copies.Count(c=>selected.Contains(c.Path))*group.Bytes;
    }
    internal static DuplicatePlanResult Plan(DuplicateGroupInfo group,IEnumerable<string> selectedPaths,Func<string,bool> isProtected){
      // Duplicate or case-variant selections collapse into one entry.
      var result=new DuplicatePlanResult(); var selected=new HashSet<string>(selectedPaths??Enumerable.Empty<string>(),StringComparer.OrdinalIgnoreCase);
      var known=new HashSet<string>(group.Copies.Select(c=>c.Path),StringComparer.OrdinalIgnoreCase);
      if(selected.Count==0) { result.Reason="Nothing is selected."; return result; }
      if(selected.Any(p=>!known.Contains(p))) { result.Reason="A selected file is not part of this duplicate group."; return result; }
      // Remove and Keep follow the group's path order.
      foreach(var copy in group.Copies) { if(selected.Contains(copy.Path)) result.Remove.Add(copy.Path); else result.Keep.Add(copy.Path); }
      if(result.Keep.Count==0) { result.Reason="At least one copy must be kept in every group."; return result; }
      // When isProtected is null, no location counts as protected.
      if(result.Remove.Any(p=>isProtected!=null&&isProtected(p))) { result.Reason="A selected file is in a protected location."; return result; }
      // Two copies of 4096 bytes removed gives 8192 recoverable bytes.
      result.Allowed=true; result.RecoverableBytes=result.Remove.Count*group.Bytes;
      result.Reason="Ready: "+result.Remove.Count+" copies to recycle, "+result.Keep.Count+" kept."; return result;
    }
    /// <summary>
    /// The key is matched case-insensitively. A null or unknown key sorts by size. The ordering is
    /// lazy and stable.
    /// </summary>
    internal static IEnumerable<DuplicateCandidate> Sort(IEnumerable<DuplicateCandidate> files,string key,bool ascending) {
      Func<DuplicateCandidate,IComparable> f;
      switch((key??string.Empty).ToLowerInvariant()) {
        case "name": f=c=>c.Name; break;
        case "extension": f=c=>c.Extension; break;
        case "date": f=c=>c.Modified; break;
        case "path": f=c=>c.Path; break;
        default: f=c=>c.Bytes; break;
      }
      return ascending?files.OrderBy(f):files.OrderByDescending(f);
    }
    /// <summary>
    /// An empty text or extension filter matches everything, and minBytes is inclusive. Leading
    /// dots are removed from the extension filter before the case-insensitive comparison with
    /// Extension.
    /// </summary>
    internal static IEnumerable<DuplicateCandidate> Filter(IEnumerable<DuplicateCandidate> files,string text,string extension,long minBytes){
      string q=(text??string.Empty).Trim(), ext=(extension??string.Empty).Trim().TrimStart('.');
      foreach(var f in files) if(f.Bytes>=minBytes && (q.Length==0 || f.Path.IndexOf(q,StringComparison.OrdinalIgnoreCase)>=0) && (ext.Length==0 || string.Equals(f.Extension,ext,StringComparison.OrdinalIgnoreCase))) yield return f;
    }
  }
}
