// The COM interfaces of the Internet Explorer control (urlmon.h, oleidl.h, mshtmhst.h, exdisp.h)
// that McWebBrowser implements or calls, in their vtable order.
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace ZalbeLio.Components.MCWebBrowser
{
  /// <summary>
  /// Bounds of the action codes that ProcessUrlAction receives in dwAction; a code between
  /// SCRIPT_MIN and SCRIPT_MAX, for example 0x1405, is a script action, and DOWNLOAD_MIN equals MIN
  /// because the download group opens the whole range up to MAX.
  /// </summary>
  public enum URLACTION : uint
  {
    MIN = 0x00001000,
    DOWNLOAD_MIN = 0x00001000,
    ACTIVEX_MIN = 0x00001200,
    SCRIPT_MIN = 0x00001400,
    SCRIPT_MAX = 0x000015ff,
    MAX = 0x00003fff
  }

  /// <summary>
  /// Policy values that ProcessUrlAction writes into its pPolicy buffer; they are not consecutive,
  /// as no member is 2.
  /// </summary>
  public enum URLPOLICY
  {
    ALLOW = 0x00,
    QUERY = 0x01,
    DISALLOW = 0x03
  }

  /// <summary>
  /// Sequential layout keeps x before y so the struct matches the native two-int POINT that
  /// ShowContextMenu receives by reference.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct POINT
  {
    public int x;
    public int y;
  }

  /// <summary>
  /// Field order left, top, right, bottom must stay as declared, since the border methods pass this
  /// by reference as the native RECT.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct tagRECT
  {
    public int left;
    public int top;
    public int right;
    public int bottom;
  }

  /// <summary>
  /// Mirrors the native MSG; hwnd, wParam and lParam are IntPtr so their size follows the process,
  /// 4 bytes in a 32-bit and 8 in a 64-bit one, and the layout stays right for
  /// TranslateAccelerator.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct tagMSG
  {
    public IntPtr hwnd;
    public uint message;
    public IntPtr wParam;
    public IntPtr lParam;
    public uint time;
    public POINT pt;
  }

  /// <summary>
  /// Filled in GetHostInfo; cbSize carries the structure's byte size, and the two string members
  /// stay raw pointers so the marshaller does not convert them.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct tagDOCHOSTUIINFO
  {
    public uint cbSize;
    public uint dwFlags;
    public uint dwDoubleClick;
    public IntPtr pchHostCss;
    public IntPtr pchHostNS;
  }

  /// <summary>
  /// PreserveSig makes a method return its HRESULT as an int instead of turning failures into
  /// exceptions, so an implementation can answer with codes such as S_FALSE; every IUnknown-based
  /// interface below uses it on all its methods.
  /// </summary>
  [ComImport, Guid("79eac9d5-bafa-11ce-8c82-00aa004ba90b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IWindowForBindingUI
  {
    [PreserveSig]
    int GetWindow([In] ref Guid rguidReason, [In, Out] ref IntPtr phwnd);
  }

  /// <summary>
  /// GetWindow is declared again ahead of OnSecurityProblem because a ComImport interface takes no
  /// vtable slots from a base interface, so inherited methods must be repeated in order, as
  /// IOleInPlaceFrame does with the IOleInPlaceUIWindow methods.
  /// </summary>
  [ComImport, Guid("79eac9d7-bafa-11ce-8c82-00aa004ba90b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IHttpSecurity
  {
    [PreserveSig]
    int GetWindow([In] ref Guid rguidReason, [In, Out] ref IntPtr phwnd);

    [PreserveSig]
    int OnSecurityProblem([In, MarshalAs(UnmanagedType.U4)] uint dwProblem);
  }

  /// <summary>
  /// Inside this namespace the name binds to this COM interface, not to System.IServiceProvider.
  /// QueryService hands back a raw interface pointer that, under COM reference rules, the caller
  /// must release.
  /// </summary>
  [ComImport, Guid("6d5140c1-7436-11ce-8034-00aa006009fa"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IServiceProvider
  {
    [PreserveSig]
    int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject);
  }

  [ComImport, Guid("79EAC9EE-BAF9-11CE-8C82-00AA004BA90B"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IInternetSecurityManager
  {
    [PreserveSig]
    int SetSecuritySite([In] IntPtr pSite);

    [PreserveSig]
    int GetSecuritySite(out IntPtr pSite);

    [PreserveSig]
    int MapUrlToZone([In, MarshalAs(UnmanagedType.LPWStr)] string pwszUrl, out uint pdwZone, uint dwFlags);

    /// <summary>
    /// pbSecurityId is a caller buffer whose capacity goes in through pcbSecurityId and whose used
    /// length comes back in it.
    /// </summary>
    [PreserveSig]
    int GetSecurityId([MarshalAs(UnmanagedType.LPWStr)] string pwszUrl, IntPtr pbSecurityId, ref uint pcbSecurityId, ref uint dwReserved);

    /// <summary>
    /// The result goes into the caller-owned pPolicy buffer of cbPolicy bytes; a URLACTION value
    /// arrives in dwAction and a URLPOLICY value is what gets written.
    /// </summary>
    [PreserveSig]
    int ProcessUrlAction([In, MarshalAs(UnmanagedType.LPWStr)] string pwszUrl, uint dwAction, IntPtr pPolicy, uint cbPolicy, IntPtr pContext, uint cbContext, uint dwFlags, uint dwReserved);

    [PreserveSig]
    int QueryCustomPolicy([In, MarshalAs(UnmanagedType.LPWStr)] string pwszUrl, ref Guid guidKey, out IntPtr ppPolicy, out uint pcbPolicy, IntPtr pContext, uint cbContext, uint dwReserved);

    [PreserveSig]
    int SetZoneMapping(uint dwZone, [In, MarshalAs(UnmanagedType.LPWStr)] string lpszPattern, uint dwFlags);

    [PreserveSig]
    int GetZoneMappings(uint dwZone, out IEnumString ppenumString, uint dwFlags);
  }

  [ComImport, Guid("0000011B-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IOleContainer
  {
    [PreserveSig]
    int ParseDisplayName(IBindCtx pbc, [MarshalAs(UnmanagedType.LPWStr)] string pszDisplayName, out int pchEaten, out IMoniker ppmkOut);

    [PreserveSig]
    int EnumObjects(uint grfFlags, out IntPtr ppenum);

    [PreserveSig]
    int LockContainer(bool fLock);
  }

  /// <summary>
  /// The site object the host hands to the control through IOleObject.SetClientSite; MSHTML queries
  /// this same object for IDocHostUIHandler.
  /// </summary>
  [ComImport, Guid("00000118-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IOleClientSite
  {
    [PreserveSig]
    int SaveObject();

    [PreserveSig]
    int GetMoniker(uint dwAssign, uint dwWhichMoniker, out IMoniker ppmk);

    [PreserveSig]
    int GetContainer(out IOleContainer ppContainer);

    [PreserveSig]
    int ShowObject();

    [PreserveSig]
    int OnShowWindow(int fShow);

    [PreserveSig]
    int RequestNewObjectLayout();
  }

  [ComImport, Guid("00000112-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IOleObject
  {
    [PreserveSig] int SetClientSite(IOleClientSite pClientSite);
    [PreserveSig] int GetClientSite(out IOleClientSite ppClientSite);
    [PreserveSig] int SetHostNames([MarshalAs(UnmanagedType.LPWStr)] string szContainerApp, [MarshalAs(UnmanagedType.LPWStr)] string szContainerObj);
    [PreserveSig] int Close(uint dwSaveOption);
    [PreserveSig] int SetMoniker(uint dwWhichMoniker, IMoniker pmk);
    [PreserveSig] int GetMoniker(uint dwAssign, uint dwWhichMoniker, out IMoniker ppmk);
    /// <summary>
    /// IDataObject resolves to the ComTypes interface; IDropTarget below carries its full Windows
    /// Forms name, since importing that namespace here would make IDataObject ambiguous.
    /// </summary>
    [PreserveSig] int InitFromData(IDataObject pDataObject, bool fCreation, uint dwReserved);
    [PreserveSig] int GetClipboardData(uint dwReserved, out IDataObject ppDataObject);
    /// <summary>
    /// lpmsg and lprcPosRect are IntPtr so IntPtr.Zero can be passed where no message or rectangle
    /// applies.
    /// </summary>
    [PreserveSig] int DoVerb(int iVerb, IntPtr lpmsg, IOleClientSite pActiveSite, int lindex, IntPtr hwndParent, IntPtr lprcPosRect);
    [PreserveSig] int EnumVerbs(out IntPtr ppEnumOleVerb);
    [PreserveSig] int Update();
    [PreserveSig] int IsUpToDate();
    [PreserveSig] int GetUserClassID(out Guid pClsid);
    [PreserveSig] int GetUserType(uint dwFormOfType, out IntPtr pszUserType);
    [PreserveSig] int SetExtent(uint dwDrawAspect, IntPtr psizel);
    [PreserveSig] int GetExtent(uint dwDrawAspect, IntPtr psizel);
    [PreserveSig] int Advise(IAdviseSink pAdvSink, out int pdwConnection);
    [PreserveSig] int Unadvise(int dwConnection);
    [PreserveSig] int EnumAdvise(out IEnumSTATDATA ppenumAdvise);
    [PreserveSig] int GetMiscStatus(uint dwAspect, out uint pdwStatus);
    [PreserveSig] int SetColorScheme(IntPtr pLogpal);
  }

  [ComImport, Guid("00000115-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IOleInPlaceUIWindow
  {
    [PreserveSig] int GetWindow(out IntPtr phwnd);
    [PreserveSig] int ContextSensitiveHelp(bool fEnterMode);
    [PreserveSig] int GetBorder(out tagRECT lprectBorder);
    [PreserveSig] int RequestBorderSpace(ref tagRECT pborderwidths);
    [PreserveSig] int SetBorderSpace(ref tagRECT pborderwidths);
    [PreserveSig] int SetActiveObject(IOleInPlaceActiveObject pActiveObject, [MarshalAs(UnmanagedType.LPWStr)] string pszObjName);
  }

  [ComImport, Guid("00000116-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IOleInPlaceFrame
  {
    [PreserveSig] int GetWindow(out IntPtr phwnd);
    [PreserveSig] int ContextSensitiveHelp(bool fEnterMode);
    [PreserveSig] int GetBorder(out tagRECT lprectBorder);
    [PreserveSig] int RequestBorderSpace(ref tagRECT pborderwidths);
    [PreserveSig] int SetBorderSpace(ref tagRECT pborderwidths);
    [PreserveSig] int SetActiveObject(IOleInPlaceActiveObject pActiveObject, [MarshalAs(UnmanagedType.LPWStr)] string pszObjName);
    [PreserveSig] int InsertMenus(IntPtr hmenuShared, IntPtr lpMenuWidths);
    [PreserveSig] int SetMenu(IntPtr hmenuShared, IntPtr holemenu, IntPtr hwndActiveObject);
    [PreserveSig] int RemoveMenus(IntPtr hmenuShared);
    [PreserveSig] int SetStatusText([MarshalAs(UnmanagedType.LPWStr)] string pszStatusText);
    [PreserveSig] int EnableModeless(bool fEnable);
    [PreserveSig] int TranslateAccelerator(ref tagMSG lpmsg, short wID);
  }

  [ComImport, Guid("00000117-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IOleInPlaceActiveObject
  {
    [PreserveSig] int GetWindow(out IntPtr phwnd);
    [PreserveSig] int ContextSensitiveHelp(bool fEnterMode);
    [PreserveSig] int TranslateAccelerator(ref tagMSG lpmsg);
    [PreserveSig] int OnFrameWindowActivate(bool fActivate);
    [PreserveSig] int OnDocWindowActivate(bool fActivate);
    [PreserveSig] int ResizeBorder(ref tagRECT prcBorder, IOleInPlaceUIWindow pUIWindow, bool fFrameWindow);
    [PreserveSig] int EnableModeless(bool fEnable);
  }

  /// <summary>
  /// Sequential pair of 32-bit values; QueryStatus takes an array of these marked In and Out so the
  /// cmdf flags set by the callee are copied back.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct OLECMD
  {
    public uint cmdID;
    public uint cmdf;
  }

  [ComImport, Guid("b722bccb-4e68-101b-a2bc-00aa00404770"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IOleCommandTarget
  {
    [PreserveSig] int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, [In, Out] OLECMD[] prgCmds, IntPtr pCmdText);
    [PreserveSig] int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, ref object pvaIn, ref object pvaOut);
  }

  /// <summary>
  /// The host implements this so MSHTML asks it about menus, keys, drop targets and the external
  /// object; S_OK from ShowContextMenu means the host handled the menu, while S_FALSE lets the
  /// default menu show.
  /// </summary>
  [ComImport, Guid("bd3f23c0-d43e-11cf-893b-00aa00bdce1a"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
  public interface IDocHostUIHandler
  {
    [PreserveSig] int ShowContextMenu(uint dwID, ref POINT pt, [MarshalAs(UnmanagedType.IUnknown)] object pcmdtReserved, [MarshalAs(UnmanagedType.IDispatch)] object pdispReserved);
    [PreserveSig] int GetHostInfo(ref tagDOCHOSTUIINFO info);
    [PreserveSig] int ShowUI(int dwID, IOleInPlaceActiveObject activeObject, IOleCommandTarget commandTarget, IOleInPlaceFrame frame, IOleInPlaceUIWindow doc);
    [PreserveSig] int HideUI();
    [PreserveSig] int UpdateUI();
    [PreserveSig] int EnableModeless(bool fEnable);
    [PreserveSig] int OnDocWindowActivate(bool fActivate);
    [PreserveSig] int OnFrameWindowActivate(bool fActivate);
    [PreserveSig] int ResizeBorder(ref tagRECT rect, IOleInPlaceUIWindow doc, bool fFrameWindow);
    [PreserveSig] int TranslateAccelerator(ref tagMSG msg, ref Guid group, uint nCmdID);
    [PreserveSig] int GetOptionKeyPath([MarshalAs(UnmanagedType.LPWStr)] out string pbstrKey, uint dw);
    [PreserveSig] int GetDropTarget(System.Windows.Forms.IDropTarget pDropTarget, out System.Windows.Forms.IDropTarget ppDropTarget);
    /// <summary>
    /// The object returned here is what page script reaches as window.external; it is marshalled as
    /// IDispatch so script can call its members by name.
    /// </summary>
    [PreserveSig] int GetExternal([MarshalAs(UnmanagedType.IDispatch)] out object ppDispatch);
    [PreserveSig] int TranslateUrl(uint dwTranslate, [MarshalAs(UnmanagedType.LPWStr)] string strURLIn, [MarshalAs(UnmanagedType.LPWStr)] out string pstrURLOut);
    [PreserveSig] int FilterDataObject(IDataObject pDO, out IDataObject ppDORet);
  }

  /// <summary>
  /// Events arrive through IDispatch.Invoke keyed by DispId rather than through vtable slots, so
  /// only the DispId ties NavigateError to the control's event.
  /// </summary>
  [ComImport, Guid("34A715A0-6587-11D0-924A-0020AFC7AC4D"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(TypeLibTypeFlags.FHidden)]
  public interface DWebBrowserEvents2
  {
    [DispId(271)]
    void NavigateError([In, MarshalAs(UnmanagedType.IDispatch)] object pDisp, [In] ref object url, [In] ref object frame, [In] ref object statusCode, [In, Out] ref bool cancel);
  }
}
