// Stand-in for the PDFiumCore binding, which no registry here serves: a small P/Invoke binding over the
// real libpdfium shipped by the bblanchon.PDFium.Linux package. It holds only the members and shapes that
// IxtaRo.Engine.Pdfium calls, bound to the exports of PDFium's public C headers.
using System.Runtime.InteropServices;

namespace PDFiumCore;

public abstract class FpdfHandle
{
    public nint __Instance { get; private set; }

    internal static T? Wrap<T>(nint pointer) where T : FpdfHandle, new() => pointer == 0 ? null : new T { __Instance = pointer };

    internal static nint Ptr(FpdfHandle? handle) => handle?.__Instance ?? 0;
}

public sealed class FpdfDocumentT : FpdfHandle { }
public sealed class FpdfPageT : FpdfHandle { }
public sealed class FpdfTextpageT : FpdfHandle { }
public sealed class FpdfSchhandleT : FpdfHandle { }
public sealed class FpdfBitmapT : FpdfHandle { }
public sealed class FpdfAnnotationT : FpdfHandle { }
public sealed class FpdfPageobjectT : FpdfHandle { }

[StructLayout(LayoutKind.Sequential)]
public sealed class FS_RECTF_
{
    public float Left;
    public float Top;
    public float Right;
    public float Bottom;
}

[StructLayout(LayoutKind.Sequential)]
public sealed class FS_QUADPOINTSF
{
    public float X1, Y1, X2, Y2, X3, Y3, X4, Y4;
}

/// <summary>A point held in native memory; callers may point <see cref="__Instance"/> at an array of points.</summary>
public sealed class FS_POINTF_ : IDisposable
{
    internal bool __ownsNativeInstance = true;

    public FS_POINTF_() => __Instance = Marshal.AllocHGlobal(8);

    public nint __Instance { get; set; }

    public void Dispose()
    {
        if (__ownsNativeInstance && __Instance != 0) Marshal.FreeHGlobal(__Instance);
        __Instance = 0;
    }
}

public enum FPDFANNOT_COLORTYPE
{
    FPDFANNOT_COLORTYPE_Color = 0,
    FPDFANNOT_COLORTYPE_InteriorColor = 1,
}

public static class Delegates
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int Func_int___IntPtr___IntPtr_ulong(nint __0, nint __1, ulong __2);
}

/// <summary>FPDF_FILEWRITE: { int version; WriteBlock(self, data, size) } laid out in native memory.</summary>
public sealed class FPDF_FILEWRITE_ : IDisposable
{
    private Delegates.Func_int___IntPtr___IntPtr_ulong? writeBlock;

    public nint __Instance { get; private set; } = Marshal.AllocHGlobal(2 * IntPtr.Size);

    public int Version
    {
        get => Marshal.ReadInt32(__Instance);
        set => Marshal.WriteInt32(__Instance, value);
    }

    public Delegates.Func_int___IntPtr___IntPtr_ulong? WriteBlock
    {
        get => writeBlock;
        set
        {
            writeBlock = value;
            Marshal.WriteIntPtr(__Instance, IntPtr.Size, value is null ? 0 : Marshal.GetFunctionPointerForDelegate(value));
        }
    }

    public void Dispose()
    {
        if (__Instance != 0) Marshal.FreeHGlobal(__Instance);
        __Instance = 0;
    }
}

internal static class Lib
{
    public const string Name = "pdfium";
}

public static class fpdfview
{
    [DllImport(Lib.Name, EntryPoint = "FPDF_InitLibrary")] public static extern void FPDF_InitLibrary();
    [DllImport(Lib.Name, EntryPoint = "FPDF_DestroyLibrary")] public static extern void FPDF_DestroyLibrary();
    [DllImport(Lib.Name, EntryPoint = "FPDF_GetLastError")] public static extern ulong FPDF_GetLastError();
    [DllImport(Lib.Name, EntryPoint = "FPDF_LoadDocument")] private static extern nint LoadDocument([MarshalAs(UnmanagedType.LPUTF8Str)] string path, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);
    [DllImport(Lib.Name, EntryPoint = "FPDF_CloseDocument")] private static extern void CloseDocument(nint document);
    [DllImport(Lib.Name, EntryPoint = "FPDF_GetPageCount")] private static extern int GetPageCount(nint document);
    [DllImport(Lib.Name, EntryPoint = "FPDF_GetPageSizeByIndex")] private static extern int GetPageSizeByIndex(nint document, int index, ref double width, ref double height);
    [DllImport(Lib.Name, EntryPoint = "FPDF_LoadPage")] private static extern nint LoadPage(nint document, int index);
    [DllImport(Lib.Name, EntryPoint = "FPDF_ClosePage")] private static extern void ClosePage(nint page);
    [DllImport(Lib.Name, EntryPoint = "FPDF_GetPageWidth")] private static extern double GetPageWidth(nint page);
    [DllImport(Lib.Name, EntryPoint = "FPDF_GetPageHeight")] private static extern double GetPageHeight(nint page);
    [DllImport(Lib.Name, EntryPoint = "FPDF_RenderPageBitmap")] private static extern void RenderPageBitmap(nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
    [DllImport(Lib.Name, EntryPoint = "FPDFBitmap_Create")] private static extern nint BitmapCreate(int width, int height, int alpha);
    [DllImport(Lib.Name, EntryPoint = "FPDFBitmap_CreateEx")] private static extern nint BitmapCreateEx(int width, int height, int format, nint firstScan, int stride);
    [DllImport(Lib.Name, EntryPoint = "FPDFBitmap_FillRect")] private static extern int BitmapFillRect(nint bitmap, int left, int top, int width, int height, ulong color);
    [DllImport(Lib.Name, EntryPoint = "FPDFBitmap_GetBuffer")] private static extern nint BitmapGetBuffer(nint bitmap);
    [DllImport(Lib.Name, EntryPoint = "FPDFBitmap_GetStride")] private static extern int BitmapGetStride(nint bitmap);
    [DllImport(Lib.Name, EntryPoint = "FPDFBitmap_Destroy")] private static extern void BitmapDestroy(nint bitmap);

    public static FpdfDocumentT? FPDF_LoadDocument(string filePath, string? password) => FpdfHandle.Wrap<FpdfDocumentT>(LoadDocument(filePath, password));
    public static void FPDF_CloseDocument(FpdfDocumentT document) => CloseDocument(FpdfHandle.Ptr(document));
    public static int FPDF_GetPageCount(FpdfDocumentT document) => GetPageCount(FpdfHandle.Ptr(document));
    public static int FPDF_GetPageSizeByIndex(FpdfDocumentT document, int index, ref double width, ref double height) => GetPageSizeByIndex(FpdfHandle.Ptr(document), index, ref width, ref height);
    public static FpdfPageT? FPDF_LoadPage(FpdfDocumentT document, int index) => FpdfHandle.Wrap<FpdfPageT>(LoadPage(FpdfHandle.Ptr(document), index));
    public static void FPDF_ClosePage(FpdfPageT page) => ClosePage(FpdfHandle.Ptr(page));
    public static double FPDF_GetPageWidth(FpdfPageT page) => GetPageWidth(FpdfHandle.Ptr(page));
    public static double FPDF_GetPageHeight(FpdfPageT page) => GetPageHeight(FpdfHandle.Ptr(page));
    public static void FPDF_RenderPageBitmap(FpdfBitmapT bitmap, FpdfPageT page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags) => RenderPageBitmap(FpdfHandle.Ptr(bitmap), FpdfHandle.Ptr(page), startX, startY, sizeX, sizeY, rotate, flags);
    public static FpdfBitmapT FPDFBitmapCreate(int width, int height, int alpha) => FpdfHandle.Wrap<FpdfBitmapT>(BitmapCreate(width, height, alpha))!;
    public static FpdfBitmapT FPDFBitmapCreateEx(int width, int height, int format, nint firstScan, int stride) => FpdfHandle.Wrap<FpdfBitmapT>(BitmapCreateEx(width, height, format, firstScan, stride))!;
    public static int FPDFBitmapFillRect(FpdfBitmapT bitmap, int left, int top, int width, int height, ulong color) => BitmapFillRect(FpdfHandle.Ptr(bitmap), left, top, width, height, color);
    public static nint FPDFBitmapGetBuffer(FpdfBitmapT bitmap) => BitmapGetBuffer(FpdfHandle.Ptr(bitmap));
    public static int FPDFBitmapGetStride(FpdfBitmapT bitmap) => BitmapGetStride(FpdfHandle.Ptr(bitmap));
    public static void FPDFBitmapDestroy(FpdfBitmapT bitmap) => BitmapDestroy(FpdfHandle.Ptr(bitmap));
}

public static class fpdf_doc
{
    [DllImport(Lib.Name, EntryPoint = "FPDF_GetMetaText")] private static extern ulong GetMetaText(nint document, [MarshalAs(UnmanagedType.LPStr)] string tag, nint buffer, ulong length);

    public static ulong FPDF_GetMetaText(FpdfDocumentT document, string tag, nint buffer, ulong length) => GetMetaText(FpdfHandle.Ptr(document), tag, buffer, length);
}

public static class fpdf_signature
{
    [DllImport(Lib.Name, EntryPoint = "FPDF_GetSignatureCount")] private static extern int GetSignatureCount(nint document);

    public static int FPDF_GetSignatureCount(FpdfDocumentT document) => GetSignatureCount(FpdfHandle.Ptr(document));
}

public static class fpdf_ppo
{
    [DllImport(Lib.Name, EntryPoint = "FPDF_ImportPages")] private static extern int ImportPages(nint destination, nint source, [MarshalAs(UnmanagedType.LPStr)] string? pageRange, int index);

    public static int FPDF_ImportPages(FpdfDocumentT destination, FpdfDocumentT source, string? pageRange, int index) => ImportPages(FpdfHandle.Ptr(destination), FpdfHandle.Ptr(source), pageRange, index);
}

public static class fpdf_save
{
    [DllImport(Lib.Name, EntryPoint = "FPDF_SaveAsCopy")] private static extern int SaveAsCopy(nint document, nint fileWrite, ulong flags);

    public static int FPDF_SaveAsCopy(FpdfDocumentT document, FPDF_FILEWRITE_ fileWrite, ulong flags) => SaveAsCopy(FpdfHandle.Ptr(document), fileWrite.__Instance, flags);
}

public static class fpdf_edit
{
    [DllImport(Lib.Name, EntryPoint = "FPDFPage_GenerateContent")] private static extern int PageGenerateContent(nint page);
    [DllImport(Lib.Name, EntryPoint = "FPDFPage_GetRotation")] private static extern int PageGetRotation(nint page);
    [DllImport(Lib.Name, EntryPoint = "FPDFPage_SetRotation")] private static extern void PageSetRotation(nint page, int rotate);
    [DllImport(Lib.Name, EntryPoint = "FPDFPage_Delete")] private static extern void PageDelete(nint document, int index);
    [DllImport(Lib.Name, EntryPoint = "FPDF_MovePages")] private static extern int MovePages(nint document, ref int pageIndices, ulong length, int destination);
    [DllImport(Lib.Name, EntryPoint = "FPDFPage_CountObjects")] private static extern int PageCountObjects(nint page);
    [DllImport(Lib.Name, EntryPoint = "FPDFPage_GetObject")] private static extern nint PageGetObject(nint page, int index);
    [DllImport(Lib.Name, EntryPoint = "FPDFPageObj_GetBounds")] private static extern int PageObjGetBounds(nint pageObject, ref float left, ref float bottom, ref float right, ref float top);
    [DllImport(Lib.Name, EntryPoint = "FPDFPage_RemoveObject")] private static extern int PageRemoveObject(nint page, nint pageObject);
    [DllImport(Lib.Name, EntryPoint = "FPDFPageObj_Destroy")] private static extern void PageObjDestroy(nint pageObject);
    [DllImport(Lib.Name, EntryPoint = "FPDFPageObj_CreateNewRect")] private static extern nint PageObjCreateNewRect(float x, float y, float width, float height);
    [DllImport(Lib.Name, EntryPoint = "FPDFPageObj_SetFillColor")] private static extern int PageObjSetFillColor(nint pageObject, uint r, uint g, uint b, uint a);
    [DllImport(Lib.Name, EntryPoint = "FPDFPath_SetDrawMode")] private static extern int PathSetDrawMode(nint path, int fillMode, int stroke);
    [DllImport(Lib.Name, EntryPoint = "FPDFPage_InsertObject")] private static extern void PageInsertObject(nint page, nint pageObject);
    [DllImport(Lib.Name, EntryPoint = "FPDFPageObj_NewImageObj")] private static extern nint PageObjNewImageObj(nint document);
    [DllImport(Lib.Name, EntryPoint = "FPDFImageObj_SetBitmap")] private static extern int ImageObjSetBitmap(nint pages, int count, nint imageObject, nint bitmap);
    [DllImport(Lib.Name, EntryPoint = "FPDFImageObj_SetMatrix")] private static extern int ImageObjSetMatrix(nint imageObject, double a, double b, double c, double d, double e, double f);

    public static int FPDFPageGenerateContent(FpdfPageT page) => PageGenerateContent(FpdfHandle.Ptr(page));
    public static int FPDFPageGetRotation(FpdfPageT page) => PageGetRotation(FpdfHandle.Ptr(page));
    public static void FPDFPageSetRotation(FpdfPageT page, int rotate) => PageSetRotation(FpdfHandle.Ptr(page), rotate);
    public static void FPDFPageDelete(FpdfDocumentT document, int index) => PageDelete(FpdfHandle.Ptr(document), index);
    public static int FPDF_MovePages(FpdfDocumentT document, ref int pageIndices, ulong length, int destination) => MovePages(FpdfHandle.Ptr(document), ref pageIndices, length, destination);
    public static int FPDFPageCountObjects(FpdfPageT page) => PageCountObjects(FpdfHandle.Ptr(page));
    public static FpdfPageobjectT? FPDFPageGetObject(FpdfPageT page, int index) => FpdfHandle.Wrap<FpdfPageobjectT>(PageGetObject(FpdfHandle.Ptr(page), index));
    public static int FPDFPageObjGetBounds(FpdfPageobjectT pageObject, ref float left, ref float bottom, ref float right, ref float top) => PageObjGetBounds(FpdfHandle.Ptr(pageObject), ref left, ref bottom, ref right, ref top);
    public static int FPDFPageRemoveObject(FpdfPageT page, FpdfPageobjectT pageObject) => PageRemoveObject(FpdfHandle.Ptr(page), FpdfHandle.Ptr(pageObject));
    public static void FPDFPageObjDestroy(FpdfPageobjectT pageObject) => PageObjDestroy(FpdfHandle.Ptr(pageObject));
    public static FpdfPageobjectT FPDFPageObjCreateNewRect(float x, float y, float width, float height) => FpdfHandle.Wrap<FpdfPageobjectT>(PageObjCreateNewRect(x, y, width, height))!;
    public static int FPDFPageObjSetFillColor(FpdfPageobjectT pageObject, uint r, uint g, uint b, uint a) => PageObjSetFillColor(FpdfHandle.Ptr(pageObject), r, g, b, a);
    public static int FPDFPathSetDrawMode(FpdfPageobjectT path, int fillMode, int stroke) => PathSetDrawMode(FpdfHandle.Ptr(path), fillMode, stroke);
    public static void FPDFPageInsertObject(FpdfPageT page, FpdfPageobjectT pageObject) => PageInsertObject(FpdfHandle.Ptr(page), FpdfHandle.Ptr(pageObject));
    public static FpdfPageobjectT FPDFPageObjNewImageObj(FpdfDocumentT document) => FpdfHandle.Wrap<FpdfPageobjectT>(PageObjNewImageObj(FpdfHandle.Ptr(document)))!;
    public static int FPDFImageObjSetBitmap(FpdfPageT? pages, int count, FpdfPageobjectT imageObject, FpdfBitmapT bitmap) => ImageObjSetBitmap(FpdfHandle.Ptr(pages), count, FpdfHandle.Ptr(imageObject), FpdfHandle.Ptr(bitmap));
    public static int FPDFImageObjSetMatrix(FpdfPageobjectT imageObject, double a, double b, double c, double d, double e, double f) => ImageObjSetMatrix(FpdfHandle.Ptr(imageObject), a, b, c, d, e, f);
}

public static class fpdf_text
{
    [DllImport(Lib.Name, EntryPoint = "FPDFText_LoadPage")] private static extern nint LoadPage(nint page);
    [DllImport(Lib.Name, EntryPoint = "FPDFText_ClosePage")] private static extern void ClosePage(nint textPage);
    [DllImport(Lib.Name, EntryPoint = "FPDFText_CountChars")] private static extern int CountChars(nint textPage);
    [DllImport(Lib.Name, EntryPoint = "FPDFText_GetText")] private static extern int GetText(nint textPage, int startIndex, int count, ref ushort result);
    [DllImport(Lib.Name, EntryPoint = "FPDFText_GetCharBox")] private static extern int GetCharBox(nint textPage, int index, ref double left, ref double right, ref double bottom, ref double top);
    [DllImport(Lib.Name, EntryPoint = "FPDFText_GetBoundedText")] private static extern int GetBoundedText(nint textPage, double left, double top, double right, double bottom, ref ushort buffer, int bufferLength);
    [DllImport(Lib.Name, EntryPoint = "FPDFText_FindStart")] private static extern nint FindStart(nint textPage, ref ushort findWhat, ulong flags, int startIndex);
    [DllImport(Lib.Name, EntryPoint = "FPDFText_FindNext")] private static extern int FindNext(nint handle);
    [DllImport(Lib.Name, EntryPoint = "FPDFText_FindClose")] private static extern void FindClose(nint handle);
    [DllImport(Lib.Name, EntryPoint = "FPDFText_GetSchResultIndex")] private static extern int GetSchResultIndex(nint handle);
    [DllImport(Lib.Name, EntryPoint = "FPDFText_GetSchCount")] private static extern int GetSchCount(nint handle);
    [DllImport(Lib.Name, EntryPoint = "FPDFText_CountRects")] private static extern int CountRects(nint textPage, int startIndex, int count);
    [DllImport(Lib.Name, EntryPoint = "FPDFText_GetRect")] private static extern int GetRect(nint textPage, int rectIndex, ref double left, ref double top, ref double right, ref double bottom);

    public static FpdfTextpageT FPDFTextLoadPage(FpdfPageT page) => FpdfHandle.Wrap<FpdfTextpageT>(LoadPage(FpdfHandle.Ptr(page)))!;
    public static void FPDFTextClosePage(FpdfTextpageT textPage) => ClosePage(FpdfHandle.Ptr(textPage));
    public static int FPDFTextCountChars(FpdfTextpageT textPage) => CountChars(FpdfHandle.Ptr(textPage));
    public static int FPDFTextGetText(FpdfTextpageT textPage, int startIndex, int count, ref ushort result) => GetText(FpdfHandle.Ptr(textPage), startIndex, count, ref result);
    public static int FPDFTextGetCharBox(FpdfTextpageT textPage, int index, ref double left, ref double right, ref double bottom, ref double top) => GetCharBox(FpdfHandle.Ptr(textPage), index, ref left, ref right, ref bottom, ref top);
    public static int FPDFTextGetBoundedText(FpdfTextpageT textPage, double left, double top, double right, double bottom, ref ushort buffer, int bufferLength) => GetBoundedText(FpdfHandle.Ptr(textPage), left, top, right, bottom, ref buffer, bufferLength);
    public static FpdfSchhandleT FPDFTextFindStart(FpdfTextpageT textPage, ref ushort findWhat, ulong flags, int startIndex) => FpdfHandle.Wrap<FpdfSchhandleT>(FindStart(FpdfHandle.Ptr(textPage), ref findWhat, flags, startIndex))!;
    public static int FPDFTextFindNext(FpdfSchhandleT handle) => FindNext(FpdfHandle.Ptr(handle));
    public static void FPDFTextFindClose(FpdfSchhandleT handle) => FindClose(FpdfHandle.Ptr(handle));
    public static int FPDFTextGetSchResultIndex(FpdfSchhandleT handle) => GetSchResultIndex(FpdfHandle.Ptr(handle));
    public static int FPDFTextGetSchCount(FpdfSchhandleT handle) => GetSchCount(FpdfHandle.Ptr(handle));
    public static int FPDFTextCountRects(FpdfTextpageT textPage, int startIndex, int count) => CountRects(FpdfHandle.Ptr(textPage), startIndex, count);
    public static int FPDFTextGetRect(FpdfTextpageT textPage, int rectIndex, ref double left, ref double top, ref double right, ref double bottom) => GetRect(FpdfHandle.Ptr(textPage), rectIndex, ref left, ref top, ref right, ref bottom);
}

public static class fpdf_annot
{
    [DllImport(Lib.Name, EntryPoint = "FPDFPage_GetAnnotCount")] private static extern int PageGetAnnotCount(nint page);
    [DllImport(Lib.Name, EntryPoint = "FPDFPage_GetAnnot")] private static extern nint PageGetAnnot(nint page, int index);
    [DllImport(Lib.Name, EntryPoint = "FPDFPage_GetAnnotIndex")] private static extern int PageGetAnnotIndex(nint page, nint annot);
    [DllImport(Lib.Name, EntryPoint = "FPDFPage_CreateAnnot")] private static extern nint PageCreateAnnot(nint page, int subtype);
    [DllImport(Lib.Name, EntryPoint = "FPDFPage_RemoveAnnot")] private static extern int PageRemoveAnnot(nint page, int index);
    [DllImport(Lib.Name, EntryPoint = "FPDFPage_CloseAnnot")] private static extern void PageCloseAnnot(nint annot);
    [DllImport(Lib.Name, EntryPoint = "FPDFAnnot_HasKey")] private static extern int AnnotHasKey(nint annot, [MarshalAs(UnmanagedType.LPStr)] string key);
    [DllImport(Lib.Name, EntryPoint = "FPDFAnnot_GetRect")] private static extern int AnnotGetRect(nint annot, [In, Out] FS_RECTF_ rect);
    [DllImport(Lib.Name, EntryPoint = "FPDFAnnot_SetRect")] private static extern int AnnotSetRect(nint annot, [In] FS_RECTF_ rect);
    [DllImport(Lib.Name, EntryPoint = "FPDFAnnot_SetColor")] private static extern int AnnotSetColor(nint annot, FPDFANNOT_COLORTYPE type, uint r, uint g, uint b, uint a);
    [DllImport(Lib.Name, EntryPoint = "FPDFAnnot_GetStringValue")] private static extern ulong AnnotGetStringValue(nint annot, [MarshalAs(UnmanagedType.LPStr)] string key, ref ushort buffer, ulong length);
    [DllImport(Lib.Name, EntryPoint = "FPDFAnnot_SetStringValue")] private static extern int AnnotSetStringValue(nint annot, [MarshalAs(UnmanagedType.LPStr)] string key, ref ushort value);
    [DllImport(Lib.Name, EntryPoint = "FPDFAnnot_AppendAttachmentPoints")] private static extern int AnnotAppendAttachmentPoints(nint annot, [In] FS_QUADPOINTSF quadPoints);
    [DllImport(Lib.Name, EntryPoint = "FPDFAnnot_AddInkStroke")] private static extern int AnnotAddInkStroke(nint annot, nint points, nuint pointCount);

    public static int FPDFPageGetAnnotCount(FpdfPageT page) => PageGetAnnotCount(FpdfHandle.Ptr(page));
    public static FpdfAnnotationT? FPDFPageGetAnnot(FpdfPageT page, int index) => FpdfHandle.Wrap<FpdfAnnotationT>(PageGetAnnot(FpdfHandle.Ptr(page), index));
    public static int FPDFPageGetAnnotIndex(FpdfPageT page, FpdfAnnotationT annot) => PageGetAnnotIndex(FpdfHandle.Ptr(page), FpdfHandle.Ptr(annot));
    public static FpdfAnnotationT? FPDFPageCreateAnnot(FpdfPageT page, int subtype) => FpdfHandle.Wrap<FpdfAnnotationT>(PageCreateAnnot(FpdfHandle.Ptr(page), subtype));
    public static int FPDFPageRemoveAnnot(FpdfPageT page, int index) => PageRemoveAnnot(FpdfHandle.Ptr(page), index);
    public static void FPDFPageCloseAnnot(FpdfAnnotationT annot) => PageCloseAnnot(FpdfHandle.Ptr(annot));
    public static int FPDFAnnotHasKey(FpdfAnnotationT annot, string key) => AnnotHasKey(FpdfHandle.Ptr(annot), key);
    public static int FPDFAnnotGetRect(FpdfAnnotationT annot, FS_RECTF_ rect) => AnnotGetRect(FpdfHandle.Ptr(annot), rect);
    public static int FPDFAnnotSetRect(FpdfAnnotationT annot, FS_RECTF_ rect) => AnnotSetRect(FpdfHandle.Ptr(annot), rect);
    public static int FPDFAnnotSetColor(FpdfAnnotationT annot, FPDFANNOT_COLORTYPE type, uint r, uint g, uint b, uint a) => AnnotSetColor(FpdfHandle.Ptr(annot), type, r, g, b, a);
    public static ulong FPDFAnnotGetStringValue(FpdfAnnotationT annot, string key, ref ushort buffer, ulong length) => AnnotGetStringValue(FpdfHandle.Ptr(annot), key, ref buffer, length);
    public static int FPDFAnnotSetStringValue(FpdfAnnotationT annot, string key, ref ushort value) => AnnotSetStringValue(FpdfHandle.Ptr(annot), key, ref value);
    public static int FPDFAnnotAppendAttachmentPoints(FpdfAnnotationT annot, FS_QUADPOINTSF quadPoints) => AnnotAppendAttachmentPoints(FpdfHandle.Ptr(annot), quadPoints);
    public static int FPDFAnnotAddInkStroke(FpdfAnnotationT annot, FS_POINTF_ points, ulong pointCount) => AnnotAddInkStroke(FpdfHandle.Ptr(annot), points.__Instance, (nuint)pointCount);
}
