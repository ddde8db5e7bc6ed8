/*
 * Writes and removes the per-user Start menu shortcut for a companion through COM interop with the
 * shell's ShellLink class. The link gets the exe path, arguments and icon, then two AppUserModel
 * properties, the app id and the toast activator CLSID, set through its IPropertyStore, and
 * IPersistFile then saves it. Create and update share one writer, so an update rewrites the whole
 * link. Native strings and GUIDs are allocated in COM task memory, and they are freed and the COM
 * object released in a finally block whatever the outcome. Failures show up only as false from the
 * writer and are ignored on delete.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace GaldaBex.Boundaries
{
    /// <summary>
    /// Writes the Start menu shortcut that toasts need through the shell's ShellLink COM object.
    /// </summary>
    internal class WindowsStartMenu : IWindowsStartMenu
    {
        /// <summary>
        /// Returns false on any failure, because WriteShortcut catches every exception.
        /// </summary>
        public bool CreateStartMenuShortcut(string appExePath, string arguments, string shortcutName, string iconPath, string appUserModelID, Guid activatorGuid)
            => WriteShortcut(appExePath, arguments, shortcutName, iconPath, appUserModelID, activatorGuid);

        /// <summary>
        /// Writes the same shortcut again, with the new icon.
        /// </summary>
        public bool UpdateShortcutIcon(string appExePath, string arguments, string shortcutName, string iconPath, string appUserModelID, Guid activatorGuid)
            => WriteShortcut(appExePath, arguments, shortcutName, iconPath, appUserModelID, activatorGuid);

        public void DeleteStartMenuShortcut(string shortcutName)
        {
            // File.Delete does not throw for a missing file, and any other error is swallowed
            // here.
            try { File.Delete(GetShortcutPath(shortcutName)); }
            catch { }
        }

        /// <summary>
        /// %APPDATA%\Microsoft\Windows\Start Menu\Programs\name.lnk
        /// </summary>
        private static string GetShortcutPath(string shortcutName) =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Microsoft", "Windows", "Start Menu", "Programs", shortcutName + ".lnk");

        private static bool WriteShortcut(string appExePath, string arguments, string shortcutName, string iconPath, string appUserModelID, Guid activatorGuid)
        {
            // Stays null until created, so finally releases a COM object only when one exists.
            object link = null;
            // Both start at IntPtr.Zero, which FreeCoTaskMem ignores, so finally can free both
            // whether or not they were allocated.
            IntPtr idString = IntPtr.Zero, clsid = IntPtr.Zero;
            try
            {
                string shortcutPath = GetShortcutPath(shortcutName);
                // The Programs folder may not exist yet, and Save would fail without it.
                Directory.CreateDirectory(Path.GetDirectoryName(shortcutPath));

                link = new NativeMethods.ShellLink();
                // Casting the COM object queries it for the IShellLinkW interface.
                var shellLink = (NativeMethods.IShellLinkW)link;
                shellLink.SetPath(appExePath);
                shellLink.SetArguments(arguments);
                shellLink.SetIconLocation(iconPath, 0);

                // The PropVariant carries these as raw pointers, so the string and the GUID must
                // sit in unmanaged memory until Commit.
                idString = Marshal.StringToCoTaskMemUni(appUserModelID);
                clsid = Marshal.AllocCoTaskMem(Marshal.SizeOf(typeof(Guid)));
                // Copies the 16-byte GUID into the block so that the VT_CLSID value points at it.
                Marshal.StructureToPtr(activatorGuid, clsid, false);

                var store = (NativeMethods.IPropertyStore)link;
                var key = new NativeMethods.PropertyKey(NativeMethods.AppUserModelFmtid, NativeMethods.PID_AppUserModel_ID);
                var value = new NativeMethods.PropVariant(NativeMethods.VT_LPWSTR, idString);
                // The pointers are passed as they are, and this method keeps ownership, which is
                // why finally frees both.
                store.SetValue(ref key, ref value);
                key = new NativeMethods.PropertyKey(NativeMethods.AppUserModelFmtid, NativeMethods.PID_AppUserModel_ToastActivatorCLSID);
                value = new NativeMethods.PropVariant(NativeMethods.VT_CLSID, clsid);
                store.SetValue(ref key, ref value);
                // Commit writes the two properties into the link before Save persists it.
                store.Commit();

                ((NativeMethods.IPersistFile)link).Save(shortcutPath, true);
                return true;
            }
            catch
            {
                // Any failure, from a COM cast to the save itself, is reported only as false.
                return false;
            }
            finally
            {
                Marshal.FreeCoTaskMem(idString);
                Marshal.FreeCoTaskMem(clsid);
                // Releases the runtime callable wrapper at once instead of waiting for
                // finalization.
                if (link != null) Marshal.ReleaseComObject(link);
            }
        }

        /// <summary>
        /// Interop declarations for the shell link, its property store and persistence, shaped to
        /// match the native layouts.
        /// </summary>
        private class NativeMethods
        {
            public const ushort VT_LPWSTR = 31;
            public const ushort VT_CLSID = 72;
            public const uint PID_AppUserModel_ID = 5;
            public const uint PID_AppUserModel_ToastActivatorCLSID = 26;
            public static readonly Guid AppUserModelFmtid = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3");

            [ComImport, Guid("00021401-0000-0000-C000-000000000046"), ClassInterface(ClassInterfaceType.None)]
            public class ShellLink { }

            /// <summary>
            /// Method order must match the native vtable, so unused members stay declared; adding,
            /// removing or reordering any of them breaks the calls that follow it.
            /// </summary>
            [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            public interface IShellLinkW
            {
                void GetPath([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszFile, int cch, IntPtr pfd, uint fFlags);
                void GetIDList(out IntPtr ppidl);
                void SetIDList(IntPtr pidl);
                void GetDescription([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszName, int cch);
                void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string pszName);
                void GetWorkingDirectory([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszDir, int cch);
                void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string pszDir);
                void GetArguments([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszArgs, int cch);
                void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string pszArgs);
                void GetHotkey(out ushort pwHotkey);
                void SetHotkey(ushort wHotkey);
                void GetShowCmd(out int piShowCmd);
                void SetShowCmd(int iShowCmd);
                void GetIconLocation([Out, MarshalAs(UnmanagedType.LPWStr)] StringBuilder pszIconPath, int cch, out int piIcon);
                void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string pszIconPath, int iIcon);
                void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string pszPathRel, uint dwReserved);
                void Resolve(IntPtr hwnd, uint fFlags);
                void SetPath([MarshalAs(UnmanagedType.LPWStr)] string pszFile);
            }

            /// <summary>
            /// Only Save is used; the members before it keep the vtable slots aligned.
            /// </summary>
            [ComImport, Guid("0000010b-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            public interface IPersistFile
            {
                void GetClassID(out Guid pClassID);
                [PreserveSig] int IsDirty();
                void Load([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, uint dwMode);
                void Save([MarshalAs(UnmanagedType.LPWStr)] string pszFileName, [MarshalAs(UnmanagedType.Bool)] bool fRemember);
            }

            /// <summary>
            /// Only SetValue and Commit are used; the other members hold their slots in order.
            /// </summary>
            [ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
            public interface IPropertyStore
            {
                void GetCount(out uint cProps);
                void GetAt(uint iProp, out PropertyKey pkey);
                void GetValue(ref PropertyKey key, out PropVariant pv);
                void SetValue(ref PropertyKey key, ref PropVariant pv);
                void Commit();
            }

            /// <summary>
            /// Sequential layout mirrors PROPERTYKEY: a format GUID followed by a 32-bit property
            /// id.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct PropertyKey
            {
                public Guid FormatId;
                public uint PropertyId;

                public PropertyKey(Guid formatId, uint propertyId) { FormatId = formatId; PropertyId = propertyId; }
            }

            /// <summary>
            /// A PROPVARIANT holding a pointer (VT_LPWSTR, VT_CLSID); the caller owns what it
            /// points to.
            /// </summary>
            [StructLayout(LayoutKind.Sequential)]
            public struct PropVariant
            {
                public ushort VarType;
                /// <summary>
                /// Reserved words that place Pointer at the offset the native union uses, after the
                /// 2-byte type and three 2-byte reserved fields.
                /// </summary>
                private ushort _reserved1, _reserved2, _reserved3;
                public IntPtr Pointer;
                /// <summary>
                /// Pads the struct to the full native size, giving 16 bytes on 32-bit and 24 on
                /// 64-bit.
                /// </summary>
                private IntPtr _rest;

                /// <summary>
                /// this() zeroes the reserved and trailing fields before the two used fields are
                /// set.
                /// </summary>
                public PropVariant(ushort varType, IntPtr pointer) : this() { VarType = varType; Pointer = pointer; }
            }
        }
    }
}
