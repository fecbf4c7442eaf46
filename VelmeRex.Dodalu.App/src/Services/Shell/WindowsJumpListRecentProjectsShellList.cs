/*
 * Rebuilds the Windows taskbar jump list for this app from a list of board folders, using the
 * shell's COM interfaces. Publish opens a destination list under the app's user model id. It fills
 * a shell object collection with one shell link per existing folder, appends that as a single
 * custom category and commits. CreateLink builds each link and sets its displayed title through
 * the link's property store. Any exception raised while building is caught and logged, so the
 * caller never sees a failure.
 */
using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace VelmeRex.Dodalu.App.Services.Shell;

/// <summary>
/// Publishes the known boards as a "Boards" category of the taskbar jump list. Each entry starts
/// this executable with <c>--open "&lt;root&gt;"</c>. Failures are logged and otherwise ignored.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsJumpListRecentProjectsShellList : IRecentProjectsShellList
{
    /// <summary>Windows shows only a handful of entries per category anyway.</summary>
    private const int MaxItems = 10;

    /// <summary>
    /// Class ids of the shell objects made by CreateComObject; the interface id below is passed to
    /// BeginList and matches the Guid on the IObjectArray declaration.
    /// </summary>
    private static readonly Guid ClsidDestinationList = new("77f10cf0-3db5-4966-b520-b7c54fd35ed6");
    private static readonly Guid ClsidEnumerableObjectCollection = new("2d3468c1-36a7-43b6-ac24-d3f02fd9607a");
    private static readonly Guid ClsidShellLink = new("00021401-0000-0000-C000-000000000046");
    private static readonly Guid IidObjectArray = new("92CA9DCD-5622-4bba-A805-5E9F541BD8C9");

    public void Publish(IReadOnlyList<string> projectRoots)
    {
        try
        {
            // Each link starts the running executable, so without a process path no link can be
            // built and the existing list is left as it was.
            var exe = Environment.ProcessPath;
            if (string.IsNullOrWhiteSpace(exe))
                return;

            var list = (ICustomDestinationList)CreateComObject(ClsidDestinationList);
            // SetAppID comes before BeginList, which is the order the destination list requires.
            list.SetAppID(DodaluWindowsShellIds.AppUserModelId);
            // A static readonly field cannot be passed by ref, so the interface id is copied into
            // a local for BeginList.
            var iid = IidObjectArray;
            // BeginList starts a new list session; the slot count and the removed-items array it
            // returns are discarded here.
            list.BeginList(out _, ref iid, out _);
            var items = (IObjectCollection)CreateComObject(ClsidEnumerableObjectCollection);
            // Missing folders are dropped before the cap. With 12 roots of which 2 no longer
            // exist, the first 10 that do exist are listed, in the caller's order.
            foreach (var root in projectRoots.Where(Directory.Exists).Take(MaxItems))
                items.AddObject(CreateLink(exe, root));
            // The collection object is also an IObjectArray, which AppendCategory takes; the call
            // is made even when no folder passed the filter.
            list.AppendCategory("Boards", (IObjectArray)items);
            // Nothing changes in the taskbar until CommitList replaces the previous list with the
            // one built in this session.
            list.CommitList();
        }
        catch (Exception ex)
        {
            // The logging task is discarded so Publish stays synchronous; its result is never
            // awaited.
            _ = DodaluLog.ErrorAsync("Could not publish the jump list", ex);
        }
    }

    private static IShellLinkW CreateLink(string exe, string projectRoot)
    {
        var link = (IShellLinkW)CreateComObject(ClsidShellLink);
        link.SetPath(exe);
        link.SetArguments(LaunchArguments.FormatOpenProjectArguments(projectRoot));
        // The full folder path goes into the description, while the shorter folder name becomes
        // the title below.
        link.SetDescription(projectRoot);
        link.SetIconLocation(exe, 0);

        // The jump list shows the link's Title property (PKEY_Title), here the folder name.
        var title = Path.GetFileName(projectRoot.TrimEnd('\\', '/'));
        // The format id together with property id 2 forms the key of the title property named in
        // the comment above.
        var key = new PropertyKey(new Guid("F29F85E0-4FF9-1068-AB91-08002B27B3D9"), 2);
        // The title is copied into COM task memory because the PROPVARIANT carries a raw pointer;
        // VarType 31 marks it as the wide string named on the struct.
        var value = new PropVariant { VarType = 31, Pointer = Marshal.StringToCoTaskMemUni(title) };
        try
        {
            var store = (IPropertyStore)link;
            store.SetValue(ref key, ref value);
            store.Commit();
        }
        finally
        {
            // Freed in finally so the native copy of the title is released even when SetValue or
            // Commit throws.
            Marshal.FreeCoTaskMem(value.Pointer);
        }

        return link;
    }

    /// <summary>
    /// throwOnError makes an unregistered class id throw, which lands in Publish's catch instead of
    /// yielding a null type.
    /// </summary>
    private static object CreateComObject(Guid clsid) =>
        Activator.CreateInstance(Type.GetTypeFromCLSID(clsid, throwOnError: true)!)!;

    /// <summary>
    /// Sequential layout gives the GUID followed by the 32-bit id, the shape the property store
    /// takes as a key.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct PropertyKey(Guid formatId, uint propertyId)
    {
        public Guid FormatId = formatId;
        public uint PropertyId = propertyId;
    }

    /// <summary>PROPVARIANT holding a VT_LPWSTR string.</summary>
    [StructLayout(LayoutKind.Explicit, Size = 24)]
    private struct PropVariant
    {
        /// <summary>
        /// Only the type tag at offset 0 and the pointer at offset 8 are set; the bytes between and
        /// after them stay zero, and the explicit Size keeps the struct at its full native width.
        /// </summary>
        [FieldOffset(0)] public ushort VarType;
        [FieldOffset(8)] public IntPtr Pointer;
    }

    /// <summary>
    /// COM interop with InterfaceIsIUnknown calls methods by their slot in declaration order.
    /// Unused methods are declared to keep the used ones on their slots, so reordering or removing
    /// any would call the wrong native method.
    /// </summary>
    [ComImport, Guid("6332debf-87b5-4670-90c0-5e57b408a49e"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ICustomDestinationList
    {
        void SetAppID([MarshalAs(UnmanagedType.LPWStr)] string appId);
        /// <summary>
        /// The removed array receives items the user took off the list; this code discards it.
        /// </summary>
        void BeginList(out uint minSlots, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object removed);
        void AppendCategory([MarshalAs(UnmanagedType.LPWStr)] string category, IObjectArray items);
        void AppendKnownCategory(int category);
        void AddUserTasks(IObjectArray tasks);
        void CommitList();
        void GetRemovedDestinations(ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object removed);
        void DeleteList([MarshalAs(UnmanagedType.LPWStr)] string appId);
        void AbortList();
    }

    [ComImport, Guid("92CA9DCD-5622-4bba-A805-5E9F541BD8C9"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IObjectArray
    {
        void GetCount(out uint count);
        void GetAt(uint index, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object item);
    }

    /// <summary>
    /// Its first two methods repeat IObjectArray's, since the collection interface extends it and
    /// keeps those slots first.
    /// </summary>
    [ComImport, Guid("5632b1a4-e38a-400a-928a-d4cd63230295"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IObjectCollection
    {
        void GetCount(out uint count);
        void GetAt(uint index, ref Guid riid, [MarshalAs(UnmanagedType.Interface)] out object item);
        void AddObject([MarshalAs(UnmanagedType.Interface)] object item);
        void AddFromArray(IObjectArray items);
        void RemoveObjectAt(uint index);
        void Clear();
    }

    /// <summary>
    /// Getters take raw pointers only to fill their slots; this code calls only the setters.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath(IntPtr file, int maxPath, IntPtr findData, uint flags);
        void GetIDList(out IntPtr idList);
        void SetIDList(IntPtr idList);
        void GetDescription(IntPtr name, int maxName);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory(IntPtr dir, int maxPath);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments(IntPtr args, int maxPath);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short hotkey);
        void SetHotkey(short hotkey);
        void GetShowCmd(out int showCmd);
        void SetShowCmd(int showCmd);
        void GetIconLocation(IntPtr iconPath, int maxPath, out int icon);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string iconPath, int icon);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string relativePath, uint reserved);
        void Resolve(IntPtr hwnd, uint flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }

    /// <summary>
    /// Reached by casting a shell link, which the runtime turns into an interface query on the same
    /// object.
    /// </summary>
    [ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IPropertyStore
    {
        void GetCount(out uint count);
        void GetAt(uint index, out PropertyKey key);
        void GetValue(ref PropertyKey key, out PropVariant value);
        void SetValue(ref PropertyKey key, ref PropVariant value);
        void Commit();
    }
}
