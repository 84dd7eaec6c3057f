using System.Runtime.InteropServices;

namespace Jallavia.Hardware.Device
{
    /// <summary>
    /// Provides methods for managing dynamic-link library (DLL) loading paths in a safe and modular way.
    /// </summary>
    /// <remarks>LibraryBase is intended as a base class for types that require fine-grained control over how
    /// unmanaged libraries are located and loaded. It exposes Windows-specific functionality and should be used only
    /// when such control is necessary. Use care when modifying DLL search paths, as improper configuration can lead to unexpected
    /// behavior or security vulnerabilities.</remarks>
    public abstract class LibraryBase
    {
        // For search path control in default order.
        public const uint LOAD_LIBRARY_SEARCH_DEFAULT_DIRS = 0x00001000;

        // For search path control in user-defined order: [User Functions] -> [Default Dirs]
        public const uint LOAD_LIBRARY_SEARCH_USER_DIRS = 0x00000400;

        // For search path control: Limits the search for dependent dlls to the path of the primary executable
        public const uint LOAD_LIBRARY_SEARCH_APPLICATION_DIR = 0x00000200;

        // For search path control: Only the System32 directory is searched
        public const uint LOAD_LIBRARY_SEARCH_SYSTEM32 = 0x00000800;

        // For search path control: includes the directory the DLL or EXE is located in the search path used to locate dependent libraries.
        public const uint LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR = 0x00000100;

        /// <summary>
        /// Sets the search path used to locate dynamic-link libraries (DLLs) for the current process.
        /// </summary>
        /// <remarks>Use this method to control how DLLs are loaded, which can help prevent DLL injection
        /// and improve security. This function affects all libraries loaded after the call, but does not affect those
        /// already loaded.</remarks>
        /// <param name="DirectoryFlags">One or more flags that specify the search behavior for DLL loading. Combine flags with bitwise OR to
        /// customize the search path ordering and security options.</param>
        /// <returns>true if the search path was successfully set; otherwise, false.</returns>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "SetDefaultDllDirectories")]
        public static extern bool SetDefaultDllDirectories(uint DirectoryFlags);

        /// <summary>
        /// Adds a directory to the search path used to locate dynamic-link libraries (DLLs) for the current process.
        /// </summary>
        /// <remarks>Use this method to specify additional directories for DLL loading, which can help
        /// prevent DLL hijacking and improve application security. This method requires a non-null directory path and
        /// will fail if the path is invalid or inaccessible.</remarks>
        /// <param name="NewDirectory">The path of the directory to add to the DLL search list. Cannot be null or empty.</param>
        /// <returns>A non-zero value that can be used to remove the directory from the search path with RemoveDllDirectory if the
        /// operation succeeds; otherwise, zero.</returns>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "AddDllDirectory")]
        public static extern nint AddDllDirectory(string NewDirectory);

        /// <summary>
        /// Attempts to remove a previously added DLL directory from the DLL search path.
        /// </summary>
        /// <remarks>Use this method to revert changes to the DLL search path after calling AddDllDirectory.
        /// Removing the directory ensures that subsequent DLL searches do not include directories that are no longer
        /// needed, which can help with security and application stability.</remarks>
        /// <param name="cookie">The cookie value returned by a previous call to AddDllDirectory, identifying the directory to remove. Must be a
        /// valid value obtained from AddDllDirectory.</param>
        /// <returns>true if the directory was successfully removed from the DLL search path; otherwise, false.</returns>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto, EntryPoint = "RemoveDllDirectory")]
        public static extern bool RemoveDllDirectory(nint cookie);
    }
}
