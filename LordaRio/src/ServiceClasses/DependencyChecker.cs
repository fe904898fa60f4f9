/*
 * Lists the DLLs named in a library's import table and tries to load each one, to tell whether the
 * library can find its direct dependencies. CheckDllDependencies first checks that the file
 * exists. It then gets the names from TestImports, and loads and frees each named DLL in turn,
 * logging and throwing on the first one that cannot be loaded. TestImports maps the file with
 * LoadLibraryEx, reads the import directory through ImageDirectoryEntryToData and walks the
 * descriptors in place before freeing the module.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Security;
using LordaRio.Resources;

namespace LordaRio.ServiceClasses;

/// <summary>
/// Checks if dependecies are met for the Dll
/// </summary>
internal class DependencyChecker
{
    /// <summary>
    /// Mirrors the native 20-byte import descriptor. Characteristics and OriginalFirstThunk share
    /// offset 0 as a union, and the 20-byte size is what makes descriptor++ step to the next entry.
    /// Name holds an address relative to the module base.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    private struct IMAGE_IMPORT_DESCRIPTOR
    {
        [FieldOffset(0)]
        public uint Characteristics;

        [FieldOffset(0)]
        public uint OriginalFirstThunk;

        [FieldOffset(4)]
        public uint TimeDateStamp;

        [FieldOffset(8)]
        public uint ForwarderChain;

        [FieldOffset(12)]
        public uint Name;

        [FieldOffset(16)]
        public uint FirstThunk;
    }

    private const CallingConvention CALLING_CONVENTION = CallingConvention.Winapi;

    private const string DBGHELP_DLL = "Dbghelp";

    /// <summary>
    /// Index of the import table in the PE data directory.
    /// </summary>
    private static readonly ushort IMAGE_DIRECTORY_ENTRY_IMPORT = 1;

    /// <summary>
    /// The literal 17 passed to LoadLibraryEx below is these two flags combined (1 + 16).
    /// DONT_RESOLVE_DLL_REFERENCES maps a module without loading its own imports or running its
    /// entry point.
    /// </summary>
    private const uint DONT_RESOLVE_DLL_REFERENCES = 1u;

    private const uint LOAD_IGNORE_CODE_AUTHZ_LEVEL = 16u;

    [SuppressUnmanagedCodeSecurity]
    [DllImport("Dbghelp", EntryPoint = "ImageDirectoryEntryToData")]
    private unsafe static extern void* ImageDirectoryEntryToData(void* Base, bool MappedAsImage, ushort DirectoryEntry, out uint Size);

    [DllImport("kernel32.dll", EntryPoint = "LoadLibraryEx")]
    [SuppressUnmanagedCodeSecurity]
    private static extern IntPtr LoadLibraryEx(string fileName, uint notUsedMustBeZero, uint flags);

    [DllImport("kernel32.dll", EntryPoint = "FreeLibrary", SetLastError = true)]
    public static extern bool FreeLibrary(IntPtr hModule);

    private unsafe List<string> TestImports(string path, bool mappedAsImage)
    {
        // With flags 17 the file can be mapped even when its imports are missing, which is exactly
        // the case being checked.
        IntPtr moduleHandle = LoadLibraryEx(path, 0u, 17u);
        List<string> imports = new List<string>();
        void* moduleBase = (void*)moduleHandle;
        if ((IntPtr)moduleBase != IntPtr.Zero)
        {
            uint Size;
            IMAGE_IMPORT_DESCRIPTOR* descriptor = (IMAGE_IMPORT_DESCRIPTOR*)ImageDirectoryEntryToData(moduleBase, mappedAsImage, IMAGE_DIRECTORY_ENTRY_IMPORT, out Size);
            if (descriptor != null)
            {
                byte* baseAddress = (byte*)moduleHandle;
                // The import table ends with a descriptor whose fields are zero, so a zero
                // OriginalFirstThunk stops the walk.
                while (descriptor->OriginalFirstThunk != 0)
                {
                    try
                    {
                        // Name is relative to the module base and points at a null-terminated ANSI
                        // DLL name. An entry whose name cannot be read is skipped rather than
                        // ending the walk.
                        byte* name = baseAddress + descriptor->Name;
                        string importName = Marshal.PtrToStringAnsi((IntPtr)(void*)name);
                        imports.Add(importName);
                    }
                    catch (AccessViolationException)
                    {
                    }
                    descriptor++;
                }
            }
        }

        FreeLibrary(moduleHandle);
        return imports;
    }

    public bool CheckDllDependencies(string dllName)
    {
        bool result = true;
        // A missing file returns false, while a missing dependency below throws, so callers meet
        // two different forms of failure.
        if (!File.Exists(dllName))
        {
            Logger.Log(LogType.Error, dllName + " not found", writeFile: false);
            return false;
        }

        List<string> imports = TestImports(dllName, mappedAsImage: true);
        Logger.Log(LogType.Info, "List of needed dlls acquired", writeFile: false);
        foreach (string item in imports)
        {
            // Each import is loaded with the same flags, so only the named DLL itself must be
            // found. Its own imports are not followed, which keeps the check one level deep.
            IntPtr dependencyHandle = LoadLibraryEx(item, 0u, 17u);
            if (dependencyHandle == IntPtr.Zero)
            {
                Logger.Log(LogType.Error, "Dependency failed. " + item + " not found", writeFile: false);
                throw new DllNotFoundException(Errors.ProductDllNotFoundMessage);
            }

            FreeLibrary(dependencyHandle);
        }

        return result;
    }
}
