using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace TaldaLin
{
    /// <summary>
    /// Field order and sizes mirror the native structs, since Sequential layout passes them by
    /// memory position.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public Int32 left;
        public Int32 top;
        public Int32 right;
        public Int32 bottom;
    }

    public enum BP_BUFFERFORMAT
    {
        BPBF_COMPATIBLEBITMAP,   // Compatible bitmap
        BPBF_DIB,                // Device-independent bitmap
        BPBF_TOPDOWNDIB,         // Top-down device-independent bitmap
        BPBF_TOPDOWNMONODIB      // Top-down monochrome device-independent bitmap
    }

    // typedef struct _BP_PAINTPARAMS {
    //        DWORD cbSize;
    //        DWORD dwFlags;                          // BPPF_ flags
    //        __in_opt const RECT *prcExclude;
    //        __in_opt const BLENDFUNCTION *pBlendFunction;
    // } BP_PAINTPARAMS, *PBP_PAINTPARAMS;
    [StructLayout(LayoutKind.Sequential)]
    public struct BP_PAINTPARAMS
    {
        public uint cbSize;
        public uint dwFlags;
        /// <summary>
        /// Pointer-sized fields keep the struct at the right size on both 32- and 64-bit.
        /// </summary>
        public IntPtr prcExclude;
        public IntPtr pBlendFunction;
    }

    // typedef struct _BLENDFUNCTION
    // {
    //         BYTE   BlendOp;
    //         BYTE   BlendFlags;
    //         BYTE   SourceConstantAlpha;
    //         BYTE   AlphaFormat;
    // } BLENDFUNCTION, *PBLENDFUNCTION;
    [StructLayout(LayoutKind.Sequential)]
    public struct BLENDFUNCTION
    {
        public byte BlendOp;
        public byte BlendFlags;
        public byte SourceConstantAlpha;
        public byte AlphaFormat;
    }

    // typedef struct tagRGBQUAD
    // {
    //     BYTE rgbBlue;
    //     BYTE rgbGreen;
    //     BYTE rgbRed;
    //     BYTE rgbReserved;
    // } RGBQUAD;
    [StructLayout(LayoutKind.Sequential)]
    public struct RGBQUAD
    {
        public byte rgbBlue;
        public byte rgbGreen;
        public byte rgbRed;
        public byte rgbReserved;
    }

    // typedef struct tagBITMAPINFOHEADER{
    //         DWORD      biSize;
    //         LONG       biWidth;
    //         LONG       biHeight;
    //         WORD       biPlanes;
    //         WORD       biBitCount;
    //         DWORD      biCompression;
    //         DWORD      biSizeImage;
    //         LONG       biXPelsPerMeter;
    //         LONG       biYPelsPerMeter;
    //         DWORD      biClrUsed;
    //         DWORD      biClrImportant;
    // } BITMAPINFOHEADER, *LPBITMAPINFOHEADER, *PBITMAPINFOHEADER;
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public uint biSize;
        public Int32 biWidth;
        public Int32 biHeight;
        public ushort biPlanes;
        public ushort biBitCount;
        public uint biCompression;
        public uint biSizeImage;
        public Int32 biXPelsPerMeter;
        public Int32 biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    // typedef struct tagBITMAPINFO {
    //     BITMAPINFOHEADER    bmiHeader;
    //     RGBQUAD             bmiColors[1];
    // } BITMAPINFO, *LPBITMAPINFO, *PBITMAPINFO;
    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFO
    {
        public BITMAPINFOHEADER bmiHeader;

        /// <summary>
        /// Inline array of one element. SizeConst must stay 1 to match bmiColors[1] in the native
        /// struct.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1, ArraySubType = UnmanagedType.Struct)]
        public RGBQUAD[] bmiColors;
    }

    // typedef enum {
    //         BI_RGB        = 0L,
    //         BI_RLE8       = 1L,
    //         BI_RLE4       = 2L,
    //         BI_BITFIELDS  = 3L,
    //         BI_JPEG       = 4L,
    //         BI_PNG        = 5L,
    // } MYBICOMPRESSION;
    public enum BI : uint
    {
        BI_RGB = 0,
        BI_RLE8 = 1,
        BI_RLE4 = 2,
        BI_BITFIELDS = 3,
        BI_JPEG = 4,
        BI_PNG = 5
    }

    // typedef enum {
    //         DIB_RGB_COLORS = 0, //color table in RGBs
    //         DIB_PAL_COLORS  = 1  //color table in palette indices
    // } MYDIBCOLORS;
    public enum DIB
    {
        DIB_RGB_COLORS = 0,
        DIB_PAL_COLORS = 1
    }

    // typedef struct tagMENUITEMINFO
    // {
    //     UINT cbSize;
    //     UINT fMask;
    //     UINT fType;         // used if MIIM_TYPE (4.0) or MIIM_FTYPE (>4.0)
    //     UINT fState;        // used if MIIM_STATE
    //     UINT wID;           // used if MIIM_ID
    //     HMENU hSubMenu;     // used if MIIM_SUBMENU
    //     HBITMAP hbmpChecked;    // used if MIIM_CHECKMARKS
    //     HBITMAP hbmpUnchecked;  // used if MIIM_CHECKMARKS
    //     ULONG_PTR dwItemData;   // used if MIIM_DATA
    //     LPTSTR dwTypeData;  // used if MIIM_TYPE (4.0) or MIIM_STRING (>4.0)
    //     UINT cch;           // used if MIIM_TYPE (4.0) or MIIM_STRING (>4.0)
    //     HBITMAP hbmpItem;   // used if MIIM_BITMAP
    // } MENUITEMINFO, *PMENUITEMINFO, *LPMENUITEMINFO;
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MENUITEMINFO
    {
        public uint cbSize;
        public uint fMask;
        public uint fType;
        public uint fState;
        public uint wID;
        public IntPtr hSubMenu;
        public IntPtr hbmpChecked;
        public IntPtr hbmpUnchecked;
        public IntPtr dwItemData;
        /// <summary>
        /// A string here marshals as a Unicode pointer because of CharSet.Unicode. It is valid only
        /// during the call.
        /// </summary>
        public string dwTypeData;
        public uint cch;
        public IntPtr hbmpItem;
    }

    // typedef struct tagCMINVOKECOMMANDINFO {
    //         DWORD cbSize;
    //         DWORD fMask;
    //         HWND hwnd;
    //         LPCSTR lpVerb;
    //         LPCSTR lpParameters;
    //         LPCSTR lpDirectory;
    //         int nShow;
    //         DWORD dwHotKey;
    //         HANDLE hIcon;
    // } CMINVOKECOMMANDINFO, *LPCMINVOKECOMMANDINFO;
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct CMINVOKECOMMANDINFO
    {
        public uint cbSize;
        public uint fMask;
        public IntPtr hwnd;
        /// <summary>
        /// An IntPtr so it can carry either a string pointer or an integer index.
        /// </summary>
        public IntPtr verb;                 //  either a string pointer or index to a string resource
        /// <summary>
        /// Explicitly ANSI despite the Unicode CharSet, matching the LPCSTR fields.
        /// </summary>
        [MarshalAs(UnmanagedType.LPStr)]
        public string parameters;           // ANSI 

        [MarshalAs(UnmanagedType.LPStr)]
        public string directory;            // ANSI 
        public int nShow;
        public uint dwHotKey;
        public IntPtr hIcon;
    }

    // Class of imports etc. we need from user32.dll, gdi32.dll, uxtheme.dll, ole32.dll and the Shell DLLs  
    public class WinImport
    {
        #region Managed Method Definitions
        [DllImport("user32.dll", SetLastError = false)]
        public static extern int GetSystemMetrics(int nIndex);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        public static extern bool InsertMenuItem(IntPtr hMenu, uint uItem, bool fByPosition, [In] ref MENUITEMINFO lpmii);

        /// <summary>
        /// With a null buffer, DragQueryFile returns the required length. Pass iFile 0xFFFFFFFF to
        /// get the file count.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint DragQueryFile(IntPtr hDrop, uint iFile, [MarshalAs(UnmanagedType.LPTStr), Out] StringBuilder lpszFile, uint cch);

        [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern void SHChangeNotify(int wEventId, uint uFlags, [MarshalAs(UnmanagedType.LPTStr)] string dwItem1, [MarshalAs(UnmanagedType.LPTStr)] string dwItem2);
        #endregion

        /// <summary>
        /// Sent after association changes so Explorer reloads icon handlers.
        /// </summary>
        public const int SHCNE_ASSOCCHANGED = 0x08000000;
        public const int SHCNE_UPDATEITEM = 0x00002000;
        public const int SHCNE_ATTRIBUTES = 0x00000800;
        public const int SHCNE_CREATE = 0x00000002;
        public const int SHCNE_UPDATEDIR = 0x00001000;
        public const int SHCNF_IDLIST = 0x00000000;
        public const int SHCNF_PATHA = 0x00000001;
        public const int SHCNF_PATHW = 0x00000005;
        public const int SHCNF_FLUSH = 0x00001000;

        #region Unmanaged Method Definitions (P/Invoke)

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool DrawIconEx(IntPtr hdc, int xLeft, int yTop, IntPtr hIcon, int cxWidth, int cyHeight, int istepIfAniCur, IntPtr hbrFlickerFreeDraw, int diFlags);

        [DllImport("ole32.dll")]
        public static extern void ReleaseStgMedium([In] ref STGMEDIUM pmedium);

        // Create a buffered paint context for advanced alpha composition painting (e.g., aero glass).
        [DllImport("uxtheme.dll", SetLastError = true)]
        public static extern IntPtr BeginBufferedPaint(IntPtr hdc,
                                                       ref RECT prcTarget,
                                                       BP_BUFFERFORMAT dwFormat,
                                                       ref BP_PAINTPARAMS pPaintParams,
                                                       out IntPtr phdc);

        [DllImport("uxtheme.dll")]
        public static extern IntPtr EndBufferedPaint(IntPtr hBufferedPaint, [MarshalAs(UnmanagedType.Bool)] bool fUpdateTarget);

        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC([In] IntPtr hdc);

        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern IntPtr CreateDIBSection(IntPtr hdc,
                                                     [In] ref BITMAPINFO pbmi,
                                                     uint pila,
                                                     out IntPtr ppvBits,
                                                     IntPtr hSection,
                                                     uint dwOffset);

        [DllImport("gdi32.dll", SetLastError = true)]
        public static extern IntPtr SelectObject([In] IntPtr hdc, [In] IntPtr hgdiobj);

        /// <summary>
        /// pcxRow is the row width in pixels, not bytes.
        /// </summary>
        [DllImport("uxtheme.dll", ExactSpelling = true, CharSet = CharSet.Unicode)]
        public static extern int GetBufferedPaintBits(IntPtr hBufferedPaint,
                                                      out IntPtr ppbBuffer,
                                                      out int pcxRow);


        // ExtractIconEx can return large (48x48) icons which look fuzzy on 32px but SHDefExtractIcon 
        // lets us specify the size.
        [DllImport("shell32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        public static extern int SHDefExtractIcon(
            [MarshalAs(UnmanagedType.LPTStr)]string iconFile,
            int iconIndex,
            uint flags,
            ref IntPtr hiconLarge,
            ref IntPtr hiconSmall,
            uint iconSize);

        /// <summary>
        /// Every icon obtained from SHDefExtractIcon must be released through this, or GDI handles
        /// leak.
        /// </summary>
        [DllImport("user32", PreserveSig = true)]
        public static extern bool DestroyIcon(IntPtr handle);

        // Return the HIWORD from the passed number
        public static Int32 HighWord(Int32 number)
        {
            // Propogate the sign. 16-bit values less than 0 do not mean
            // '-1' for high word.
            if ((number & 0x80000000) == 0x80000000)
                return (number >> 16);  // Sign extent negative numbers

            // Positive numbers carry in state
            return (number >> 16) & 0xffff;
        }

        // Return the LOWORD from the passed number
        public static Int32 LowWord(Int32 number)
        {
            // Masks the low 16 bits, so 0x00050003 gives 3. The result is never negative.
            return number & 0xffff;
        }

        [DllImport("shlwapi.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        public static extern int SHLoadIndirectString(string pszSource,
                                       StringBuilder pszOutBuf,
                                       int cchOutBuf,
                                       IntPtr ppvReserved);

        /// <summary>
        /// Loads a hive file under hKey (HKEY_USERS or HKEY_LOCAL_MACHINE) as lpSubKey; needs the
        /// backup and restore privileges. Both return a Win32 error code, 0 on success.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegLoadKey(UIntPtr hKey, string lpSubKey, string lpFile);

        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern int RegUnLoadKey(UIntPtr hKey, string lpSubKey);
        #endregion
    }
}
