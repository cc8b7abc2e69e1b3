/*
 * Extends the WinForms WebBrowser so that it registers itself with the hosted browser control as
 * the OLE client site. It then answers the control's COM requests for security, UI and binding
 * services. QueryService hands out this object's own IInternetSecurityManager, IHttpSecurity and
 * IWindowForBindingUI implementations. The security manager allows actions in the script range and
 * returns one fixed code for most other questions. The IDocHostUIHandler members control the
 * context menu, keyboard accelerators and window.external, which is this object. The class also
 * lets a left press inside MoveableArea drag MoveControl, raises NavigateError from a
 * DWebBrowserEvents2 sink, and passes string commands from the page to OnProcessCommand
 * subscribers.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Permissions;
using System.Windows.Forms;

namespace ZalbeLio.Components.MCWebBrowser
{
  /// <summary>
  /// Interface identifiers for the security and property-bag COM interfaces, kept as public static
  /// fields that can be reassigned.
  /// </summary>
  public sealed class IID_CLSIDS
  {
    public static Guid IID_IInternetHostSecurityManager = new Guid("3af280b6-cb3f-11d0-891e-00c04fb6bfc4");
    public static Guid IID_IInternetSecurityManager = new Guid("79EAC9EE-BAF9-11CE-8C82-00AA004BA90B");
    public static Guid IID_IInternetSecurityManagerEx = new Guid("F164EDF1-CC7C-4f0d-9A94-34222625C393");
    public static Guid IID_IPropertyBag = new Guid("55272A00-42CB-11CE-8135-00AA004BB851");
    public static Guid IID_IUnknown = new Guid("00000000-0000-0000-C000-000000000046");
  }
  [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
  [ComVisible(true)]
  public class McWebBrowser : WebBrowser, IHttpSecurity, IWindowForBindingUI, IServiceProvider, IInternetSecurityManager, IOleClientSite, IDocHostUIHandler
  {
    /// <summary>
    /// Sending WmNclbuttondown with Htcaption to a window makes Windows treat the press as one on
    /// its title bar, which starts a native window drag.
    /// </summary>
    private const int WmNclbuttondown = 161;
    private const int Htcaption = 2;
    /// <summary>
    /// Length of m_SecurityID and the least buffer size GetSecurityId accepts.
    /// </summary>
    private const int MAX_SIZE_SECURITY_ID = 512;
    private const uint UrlActionMin = 0x1000;
    /// <summary>
    /// Fixed security identifier filled once in the constructor and copied out by GetSecurityId.
    /// </summary>
    private readonly byte[] m_SecurityID;
    /// <summary>
    /// Connection to the DWebBrowserEvents2 events, non-null only between CreateSink and
    /// DetachSink.
    /// </summary>
    private AxHost.ConnectionPointCookie _cookie;
    private McWebBrowser.MCWebBrowserEventHelper _helper;
    private Rectangle _moveableArea;
    private Control _moveControl;
    private bool _moveEnabled;

    [DllImport("User32.dll", EntryPoint = "ReleaseCapture")]
    private static extern bool ReleaseCapture();

    [DllImport("User32.dll", EntryPoint = "SendMessage")]
    private static extern int SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

    /// <summary>
    /// Returns the same fixed code this class gives for every security question it does not answer
    /// itself.
    /// </summary>
    int IInternetSecurityManager.SetSecuritySite(IntPtr pSite)
    {
      return -2146697199;
    }

    int IInternetSecurityManager.GetSecuritySite(out IntPtr pSite)
    {
      pSite = IntPtr.Zero;
      return -2146697199;
    }

    /// <summary>
    /// Every URL is reported as zone 3, whatever its text, and the call always succeeds.
    /// </summary>
    int IInternetSecurityManager.MapUrlToZone(string pwszUrl, out uint pdwZone, uint dwFlags)
    {
      pdwZone = 3U;
      return 0;
    }

    /// <summary>
    /// A buffer smaller than MAX_SIZE_SECURITY_ID gets the fixed code; otherwise the whole 512-byte
    /// array is copied and the reported length is set to 9.
    /// </summary>
    int IInternetSecurityManager.GetSecurityId(string pwszUrl, IntPtr pbSecurityId, ref uint pcbSecurityId, ref uint dwReserved)
    {
      if (pcbSecurityId < MAX_SIZE_SECURITY_ID)
        return -2146697199;
      Marshal.Copy(this.m_SecurityID, 0, pbSecurityId, MAX_SIZE_SECURITY_ID);
      pcbSecurityId = 9U;
      return 0;
    }

    int IInternetSecurityManager.ProcessUrlAction(string pwszUrl, uint dwAction, IntPtr pPolicy, uint cbPolicy, IntPtr pContext, uint cbContext, uint dwFlags, uint dwReserved)
    {
      try
      {
        // Only the script range is answered: when the policy buffer holds at least an int and
        // dwAction lies between SCRIPT_MIN and SCRIPT_MAX, ALLOW is written and 0 returned, while
        // any other action or a smaller buffer falls through to the fixed code.
        URLACTION urlaction = (URLACTION) dwAction;
        bool hasPolicy = cbPolicy >= (uint) Marshal.SizeOf(typeof (int));
        if (hasPolicy && urlaction >= URLACTION.SCRIPT_MIN && urlaction <= URLACTION.SCRIPT_MAX)
        {
          Marshal.WriteInt32(pPolicy, (int) URLPOLICY.ALLOW);
          return 0;
        }
      }
      catch (Exception ex)
      {
        // An exception, for example from casting or writing the policy, is only traced, and the
        // fixed code is still returned.
        Debug.WriteLine("MCWB EX: " + ex.Message);
      }
      return -2146697199;
    }

    int IInternetSecurityManager.QueryCustomPolicy(string pwszUrl, ref Guid guidKey, out IntPtr ppPolicy, out uint pcbPolicy, IntPtr pContext, uint cbContext, uint dwReserved)
    {
      ppPolicy = IntPtr.Zero;
      pcbPolicy = 0U;
      return -2146697199;
    }

    int IInternetSecurityManager.SetZoneMapping(uint dwZone, string lpszPattern, uint dwFlags)
    {
      return -2146697199;
    }

    int IInternetSecurityManager.GetZoneMappings(uint dwZone, out IEnumString ppenumString, uint dwFlags)
    {
      ppenumString = null;
      return -2146697199;
    }

    /// <summary>
    /// Of the IOleClientSite members here, only ShowObject returns 0; the others return one fixed
    /// failure code and null outputs.
    /// </summary>
    public virtual int SaveObject()
    {
      return -2147467263;
    }

    public virtual int GetMoniker(uint dwAssign, uint dwWhichMoniker, out IMoniker ppmk)
    {
      ppmk = null;
      return -2147467263;
    }

    public virtual int GetContainer(out IOleContainer ppContainer)
    {
      ppContainer = null;
      return -2147467263;
    }

    public virtual int ShowObject()
    {
      return 0;
    }

    public virtual int OnShowWindow(int fShow)
    {
      return -2147467263;
    }

    public virtual int RequestNewObjectLayout()
    {
      return -2147467263;
    }

    /// <summary>
    /// Only three service GUIDs are answered, each with a COM pointer to this object's own
    /// implementation, so the browser control consults this class for those services; any other
    /// service gets the default code and a zero pointer.
    /// </summary>
    public int QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
    {
      int result = -2147467262;
      ppvObject = IntPtr.Zero;
      if (guidService == typeof (IInternetSecurityManager).GUID)
      {
        ppvObject = Marshal.GetComInterfaceForObject(this, typeof (IInternetSecurityManager));
        result = 0;
      }
      else if (guidService == typeof (IHttpSecurity).GUID)
      {
        ppvObject = Marshal.GetComInterfaceForObject(this, typeof (IHttpSecurity));
        result = 0;
      }
      else if (guidService == typeof (IWindowForBindingUI).GUID)
      {
        ppvObject = Marshal.GetComInterfaceForObject(this, typeof (IWindowForBindingUI));
        result = 0;
      }
      return result;
    }

    int IDocHostUIHandler.ShowContextMenu(uint dwID, ref POINT pt, object pcmdtReserved, object pdispReserved)
    {
      // Returning 0 tells the control that the host handled the menu, so none appears, while 1
      // lets the default menu show; the constructor turns the menu off.
      return !this.IsWebBrowserContextMenuEnabled ? 0 : 1;
    }

    int IDocHostUIHandler.GetHostInfo(ref tagDOCHOSTUIINFO info)
    {
      return -2147467263;
    }

    int IDocHostUIHandler.ShowUI(int dwID, IOleInPlaceActiveObject activeObject, IOleCommandTarget commandTarget, IOleInPlaceFrame frame, IOleInPlaceUIWindow doc)
    {
      return -2147467263;
    }

    int IDocHostUIHandler.HideUI()
    {
      return -2147467263;
    }

    int IDocHostUIHandler.UpdateUI()
    {
      return -2147467263;
    }

    int IDocHostUIHandler.EnableModeless(bool fEnable)
    {
      return -2147467263;
    }

    int IDocHostUIHandler.OnDocWindowActivate(bool fActivate)
    {
      return -2147467263;
    }

    int IDocHostUIHandler.OnFrameWindowActivate(bool fActivate)
    {
      return -2147467263;
    }

    int IDocHostUIHandler.ResizeBorder(ref tagRECT rect, IOleInPlaceUIWindow doc, bool fFrameWindow)
    {
      return -2147467263;
    }

    /// <summary>
    /// Returning 0 swallows the key and 1 leaves it to the control. Message code 258 is always
    /// passed on and F1 to F24 are swallowed. A key with no modifier, or with any modifier other
    /// than Control alone, is passed on. With Control alone only A, C, V and X pass, so Ctrl+P or
    /// Ctrl+N is swallowed.
    /// </summary>
    int IDocHostUIHandler.TranslateAccelerator(ref tagMSG msg, ref Guid group, uint nCmdID)
    {
      if (msg.message == 258)
        return 1;
      Keys key = (Keys) (int) msg.wParam;
      if (key >= Keys.F1 && key <= Keys.F24)
        return 0;
      if (Control.ModifierKeys == Keys.None)
        return 1;
      if (Control.ModifierKeys != Keys.Control)
        return 1;
      switch (key)
      {
        case Keys.A:
        case Keys.C:
        case Keys.V:
        case Keys.X:
          return 1;
        default:
          return 0;
      }
    }

    int IDocHostUIHandler.GetOptionKeyPath(out string pbstrKey, uint dw)
    {
      pbstrKey = null;
      return -2147467263;
    }

    int IDocHostUIHandler.GetDropTarget(System.Windows.Forms.IDropTarget pDropTarget, out System.Windows.Forms.IDropTarget ppDropTarget)
    {
      ppDropTarget = null;
      return -2147467263;
    }

    int IDocHostUIHandler.GetExternal(out object ppDispatch)
    {
      // Page script sees this object as window.external, matching ObjectForScripting set in the
      // constructor, so public members such as ProcessCommand can be called from the page.
      ppDispatch = this;
      return 0;
    }

    int IDocHostUIHandler.TranslateUrl(uint dwTranslate, string strURLIn, out string pstrURLOut)
    {
      pstrURLOut = null;
      return -2147467263;
    }

    int IDocHostUIHandler.FilterDataObject(System.Runtime.InteropServices.ComTypes.IDataObject pDO, out System.Runtime.InteropServices.ComTypes.IDataObject ppDORet)
    {
      ppDORet = null;
      return -2147467263;
    }

    /// <summary>
    /// ObjectForScripting = this only works because the class is ComVisible, and the Navigating
    /// handler makes sure this object is the client site before each navigation.
    /// </summary>
    public McWebBrowser()
    {
      this.MoveEnabled = false;
      this.ObjectForScripting = this;
      this.Navigating += new WebBrowserNavigatingEventHandler(this.McWebBrowser_Navigating);
      this.m_SecurityID = new byte[MAX_SIZE_SECURITY_ID];
      this.m_SecurityID[0] = 104;
      this.m_SecurityID[1] = 116;
      this.m_SecurityID[2] = 116;
      this.m_SecurityID[3] = 112;
      this.m_SecurityID[4] = 58;
      this.m_SecurityID[5] = 0;
      this.m_SecurityID[6] = 3;
      this.m_SecurityID[7] = 0;
      this.m_SecurityID[8] = 0;
      this.m_SecurityID[9] = 0;
      // The client site is set here only if the ActiveX instance already exists; otherwise the
      // first Navigating event sets it.
      if (this.ActiveXInstance is IOleObject)
        ((IOleObject) this.ActiveXInstance).SetClientSite(this);
      this.AllowWebBrowserDrop = false;
      this.IsWebBrowserContextMenuEnabled = false;
    }

    [Category("Moveable")]
    [Browsable(true)]
    public Rectangle MoveableArea
    {
      get
      {
        return this._moveableArea;
      }
      set
      {
        this._moveableArea = value;
      }
    }

    [Category("Moveable")]
    [Browsable(true)]
    public Control MoveControl
    {
      get
      {
        return this._moveControl;
      }
      set
      {
        this._moveControl = value;
      }
    }

    [Browsable(true)]
    [Category("Moveable")]
    public bool MoveEnabled
    {
      get
      {
        return this._moveEnabled;
      }
      set
      {
        this._moveEnabled = value;
      }
    }

    /// <summary>
    /// For the HTTP security and binding UI reasons this control's handle is returned, so any
    /// window the control opens for them uses it as owner; other reasons get a zero handle and 1.
    /// </summary>
    public int GetWindow(ref Guid rguidReason, ref IntPtr phwnd)
    {
      if (rguidReason == typeof (IHttpSecurity).GUID || rguidReason == typeof (IWindowForBindingUI).GUID)
      {
        phwnd = this.Handle;
        return 0;
      }
      phwnd = IntPtr.Zero;
      return 1;
    }

    /// <summary>
    /// Returns 1 for any problem code without looking at it.
    /// </summary>
    public int OnSecurityProblem(uint dwProblem)
    {
      return 1;
    }

    /// <summary>
    /// Page script can reach this through window.external; without subscribers the command is
    /// dropped.
    /// </summary>
    public void ProcessCommand(string aCommand)
    {
      if (this.OnProcessCommand == null)
        return;
      this.OnProcessCommand(aCommand);
    }

    /// <summary>
    /// Returns null when no document is loaded yet, which is also what GetJsFunction's callbacks
    /// return then.
    /// </summary>
    public object InvokeScript(string aScriptName, object[] args)
    {
      if (this.Document != null)
        return this.Document.InvokeScript(aScriptName, args);
      return null;
    }

    public object InvokeScript(string aScriptName)
    {
      return this.InvokeScript(aScriptName, null);
    }

    private void McWebBrowser_Navigating(object sender, WebBrowserNavigatingEventArgs e)
    {
      if (!(this.ActiveXInstance is IOleObject))
        return;
      ((IOleObject) this.ActiveXInstance).SetClientSite(this);
    }

    public event WebBrowserNavigateErrorEventHandler NavigateError;

    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    protected override void CreateSink()
    {
      // The base sink is created first; the helper then subscribes to DWebBrowserEvents2 to get
      // NavigateError, which the base WebBrowser does not expose.
      base.CreateSink();
      this._helper = new McWebBrowser.MCWebBrowserEventHelper(this);
      this._cookie = new AxHost.ConnectionPointCookie(this.ActiveXInstance, this._helper, typeof (DWebBrowserEvents2));
    }

    [PermissionSet(SecurityAction.LinkDemand, Name = "FullTrust")]
    protected override void DetachSink()
    {
      // Disconnecting before the base detach, with the null guard, makes a repeated call harmless.
      if (this._cookie != null)
      {
        this._cookie.Disconnect();
        this._cookie = null;
      }
      base.DetachSink();
    }

    public event ProcessCommandEvent OnProcessCommand;

    protected override void OnDocumentCompleted(WebBrowserDocumentCompletedEventArgs e)
    {
      if (this.Document != null)
      {
        // Removing before adding keeps one handler per document even when DocumentCompleted fires
        // several times, as it does for pages with frames.
        this.Document.MouseDown -= new HtmlElementEventHandler(this.Document_MouseDown);
        this.Document.MouseDown += new HtmlElementEventHandler(this.Document_MouseDown);
      }
      base.OnDocumentCompleted(e);
    }

    protected override void OnNavigating(WebBrowserNavigatingEventArgs e)
    {
      // Navigations to any URL containing ieframe.dll are cancelled without calling the base, so
      // Navigating subscribers never see them.
      if (e.Url.ToString().Contains("ieframe.dll"))
        e.Cancel = true;
      else
        base.OnNavigating(e);
    }

    private void Document_MouseDown(object sender, HtmlElementEventArgs e)
    {
      // The cursor is converted to client coordinates because MoveableArea is in this control's
      // coordinates; an area of (0, 0, 800, 40) makes the top 40 pixels a drag strip.
      Point client = this.PointToClient(Cursor.Position);
      if (e.MouseButtonsPressed == MouseButtons.Left && this.MoveControl != null && this.MoveableArea.Contains(client) && this.MoveEnabled)
      {
        // The browser holds mouse capture after the press, so it is released first; otherwise the
        // title-bar message would not start a drag.
        McWebBrowser.ReleaseCapture();
        McWebBrowser.SendMessage(this.MoveControl.Handle, WmNclbuttondown, Htcaption, 0);
      }
    }

    private void OnNavigateError(WebBrowserNavigateErrorEventArgs e)
    {
      if (this.NavigateError == null)
        return;
      this.NavigateError(this, e);
    }

    /// <summary>
    /// Event sink attached by CreateSink; StandardOleMarshalObject lets COM call it through
    /// standard marshaling, and only NavigateError is handled.
    /// </summary>
    private class MCWebBrowserEventHelper : StandardOleMarshalObject, DWebBrowserEvents2
    {
      private readonly McWebBrowser _parent;

      public MCWebBrowserEventHelper(McWebBrowser parent)
      {
        this._parent = parent;
      }

      public void NavigateError(object pDisp, ref object url, ref object frame, ref object statusCode, ref bool cancel)
      {
        // url and frame are cast to string and statusCode to int; writing e.Cancel back lets a
        // NavigateError subscriber stop the navigation.
        WebBrowserNavigateErrorEventArgs e = new WebBrowserNavigateErrorEventArgs((string) url, (string) frame, (int) statusCode, cancel);
        this._parent.OnNavigateError(e);
        cancel = e.Cancel;
      }
    }
  }
}
