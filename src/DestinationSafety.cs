/*
 * Two static helpers prepare for cleaning up duplicates. WindowsRecycle hands one path to the
 * Windows shell file-operation COM object and reports whether the operation ran without being
 * aborted. DuplicateMoveRules holds pure checks that only work on strings and caller-supplied
 * predicates. One check picks a free destination name, and the other rejects a destination folder
 * that already holds one of the selected copies.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Linq;
using System.IO;

namespace PcMaintenance {
  // Preserves Windows recovery semantics for user-selected files.
  internal static class WindowsRecycle {
    /// <summary>
    /// The methods are called through the COM vtable, so their declaration order must not change,
    /// even for methods this class never calls.
    /// </summary>
    [ComImport, Guid("947AAB5F-0A5C-4C13-B4D6-4BF7836FC9F8"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOperation {
      void Advise(IntPtr sink,out uint cookie); void Unadvise(uint cookie); void SetOperationFlags(uint flags);
      void SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)] string message); void SetProgressDialog(IntPtr dialog); void SetProperties(IntPtr properties); void SetOwnerWindow(IntPtr hwnd); void ApplyPropertiesToItem(IntPtr item); void ApplyPropertiesToItems(IntPtr items);
      void RenameItem(IntPtr item,IntPtr name,IntPtr sink); void RenameItems(IntPtr items,IntPtr name); void MoveItem(IntPtr item,IntPtr destination,IntPtr name,IntPtr sink); void MoveItems(IntPtr items,IntPtr destination); void CopyItem(IntPtr item,IntPtr destination,IntPtr name,IntPtr sink); void CopyItems(IntPtr items,IntPtr destination); void DeleteItem(IntPtr item,IntPtr sink); void DeleteItems(IntPtr items); void NewItem(IntPtr destination,uint attributes,IntPtr name,IntPtr template,IntPtr sink); void PerformOperations();
      void GetAnyOperationsAborted([MarshalAs(UnmanagedType.Bool)] out bool aborted);
    }
    /// <summary>
    /// With PreserveSig=false, a failing HRESULT, such as a path the shell cannot parse, is raised
    /// as an exception instead of returning a null item.
    /// </summary>
    [DllImport("shell32.dll", CharSet=CharSet.Unicode, PreserveSig=false)] private static extern void SHCreateItemFromParsingName(string path,IntPtr context,ref Guid iid,out IntPtr item);
    internal static bool Send(string path, IntPtr owner) {
      Guid fileOperationClsid=new Guid("3AD05575-8857-4850-9277-11B85BDB8E09"), shellItemIid=new Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE");
      // The object created from this class id is cast to IFileOperation and used through that
      // interface.
      IFileOperation operation=(IFileOperation)Activator.CreateInstance(Type.GetTypeFromCLSID(fileOperationClsid));
      IntPtr shellItem=IntPtr.Zero;
      // The owner handle parents any shell dialog that appears during the operation.
      try { SHCreateItemFromParsingName(path,IntPtr.Zero,ref shellItemIid,out shellItem); operation.SetOwnerWindow(owner);
        operation.SetOperationFlags(0x20000000 | 0x00080000 | 0x00004000);
        // DeleteItem only queues the item, and PerformOperations carries it out. Cancelling or
        // aborting makes Send return false, while shell failures surface as exceptions after the
        // finally block releases the COM objects.
        operation.DeleteItem(shellItem,IntPtr.Zero); operation.PerformOperations(); bool aborted; operation.GetAnyOperationsAborted(out aborted); return !aborted;
      } finally { if(shellItem!=IntPtr.Zero) Marshal.Release(shellItem); Marshal.FinalReleaseComObject(operation); }
    }
  }

  // Small pure rules shared by Duplicate Cleaner.
  internal static class DuplicateMoveRules {
    /// <summary>
    /// Tries the plain name first, then numbered names starting at 2. For example, if "a.txt" and
    /// "a (2).txt" are taken, it returns "a (3).txt". The last name tried is "(9999)", and after
    /// that it throws. The taken predicate decides every collision, so the method never touches the
    /// disk itself.
    /// </summary>
    internal static string UniqueDestination(string folder, string fileName, Func<string,bool> taken){ if(string.IsNullOrEmpty(folder)||string.IsNullOrEmpty(fileName)||taken==null)throw new ArgumentException("A destination folder and file name are required."); string stem=Path.GetFileNameWithoutExtension(fileName), ext=Path.GetExtension(fileName); string path=Path.Combine(folder,fileName); int n=2; while(taken(path)){ if(n>9999)throw new IOException("Too many files with the same name in the destination folder."); path=Path.Combine(folder,stem+" ("+n+")"+ext); n++; } return path; }
    /// <summary>
    /// Returns null when the folder is acceptable, or a user-facing message otherwise. A null
    /// selection counts as empty. The comparison is purely textual and ignores case.
    /// </summary>
    internal static string DestinationProblem(string folder, IEnumerable<string> selectedPaths) {
      if(string.IsNullOrWhiteSpace(folder)) return "Choose a destination folder.";
      string target=Normalize(folder);
      foreach(string path in selectedPaths??Enumerable.Empty<string>()) {
        string parent=Path.GetDirectoryName(path);
        if(parent!=null&&string.Equals(Normalize(parent),target,StringComparison.OrdinalIgnoreCase)) return "Choose a folder that does not already contain the selected copies.";
      }
      return null;
    }
    /// <summary>
    /// Trailing separators are removed so "C:\Dup\" and "C:\Dup" compare equal. A drive root such
    /// as "C:\" becomes "C:" on both sides.
    /// </summary>
    private static string Normalize(string folder) { return folder.Trim().TrimEnd('\\','/'); }
  }
}
