using System;
using System.IO;
using System.Drawing;
using System.Reflection;
using System.Globalization;
using System.Windows.Forms;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using ZalbeLio.Helpers;

namespace ZalbeLio.Components.Theming
{
  public static class Theming
  {
    private static string _mTheme = string.Empty;
    private static string _mProgramIcon = "ProgramIcon.ico";
    public static string ThemeName
    {
      get
      {
        // Try to load from setting first
        if (string.IsNullOrEmpty(_mTheme))
        {
          _mTheme = HelperFunctions.GetAppSettingsValue("Theme");
          if(string.IsNullOrEmpty(_mTheme))
            _mTheme = "Default";
        }
        
        return _mTheme;
      }
      set
      {
        _mTheme = value;
      }
    }

    public static string AppExe
    {
      get
      {
        string result = Assembly.GetExecutingAssembly().GetName().CodeBase;
        if (result.ToLower().StartsWith("file:")) //fix for vista 
          result = result.Substring("file://".Length + 1, result.Length - "file://".Length - 1);
        result = result.Replace("/", Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture));
        // On a "/" separator system the cut removed the root slash, so "home/app/prog.exe" is
        // restored to "/home/app/prog.exe".
        if (Path.DirectorySeparatorChar.ToString(CultureInfo.InvariantCulture).Equals("/") && !result.StartsWith("/"))
          result = "/" + result;
        return result;
      }
    }

    public static string AppPath
    {
      get
      {
        return Path.GetDirectoryName(AppExe);
      }
    }

    public static string DataPath
    {
      get
      {
        return Path.Combine(AppPath, "Data");
      }
    }

    public static string ThemePath
    {
      get
      {
        return Path.Combine(DataPath, "Themes");
      }
    }

    private static string _mProductName;
    public static string ProductName
    {
      get
      {
        return _mProductName;
      }
      set
      {
        _mProductName = value;
      }
    }

    public static string GetProductTitle(string aTitleToAdd = null)
    {
      // No suffix gives just ProductName, which may be null. With both parts set, "Editor" and
      // "Doc1" give "Editor - Doc1". With no product name, only the suffix is returned.
      if (string.IsNullOrEmpty(aTitleToAdd))
        return ProductName;
      else if (!string.IsNullOrEmpty(ProductName))
        return string.Format("{0} - {1}", ProductName, aTitleToAdd);
      else
        return aTitleToAdd;
      

    }

    public static string GetImagePath(string aImageBasePath)
    {
      // The file name is resolved inside the current theme's folder, e.g.
      // Themes\Default\Button.png, so switching ThemeName redirects all later loads.
      return Path.Combine(Path.Combine(ThemePath, ThemeName), aImageBasePath);
    }

    public static Image GetImage(string aImageBasePath)
    {
      string imagepath = GetImagePath(aImageBasePath);
      try
      {
        // Returns null for a missing or unreadable file. Image.FromFile keeps the file open until
        // the image is disposed.
        if (File.Exists(imagepath))
          return Image.FromFile(imagepath);
      }
      catch (Exception ex)
      {
        Debug.WriteLine("COULD NOT LOAD AN IMAGE" + aImageBasePath + " " + ex.Message);
      }

      return null;
    }
    
    public static void SetAppIconName(string aNewAppIconName)
    {
      if (!aNewAppIconName.EndsWith(".ico", StringComparison.InvariantCultureIgnoreCase))
        aNewAppIconName += ".ico";
      string IconPath = GetImagePath(aNewAppIconName);
      // The name changes only if the icon exists in the current theme; otherwise the previous icon
      // name stays in use.
      if(File.Exists(IconPath))
        _mProgramIcon = aNewAppIconName;
    }
    
    public static Icon GetIcon(string aIconName)
    { 
      if (!aIconName.EndsWith(".ico", StringComparison.InvariantCultureIgnoreCase))
        aIconName += ".ico";
      string IconPath = GetImagePath(aIconName);
      // Returns null when the icon is absent. Exceptions from reading the icon are not caught
      // here.
      if(File.Exists(IconPath))
      {
        return new Icon(IconPath);
      }
      else
        return null;
    }
    
    public static Icon GetIcon(string aIconName, int size)
    {
      if (!aIconName.EndsWith(".ico", StringComparison.InvariantCultureIgnoreCase))
        aIconName += ".ico";
      string IconPath = GetImagePath(aIconName);
      if(File.Exists(IconPath))
      {
        // Requests the size-by-size image from the icon file.
        return new Icon(IconPath, size, size);
      }
      else
        return null;
    }
    
    public static Icon GetApplicationIcon()
    { 
      return GetIcon(_mProgramIcon);
    }
    
    public static Icon GetApplicationIcon(int size)
    { 
      return GetIcon(_mProgramIcon, size);
    }
    
    public static void LoadButtonGraphics(ImageButton aImageButton, string buttonBaseName = "Button")
    {
      // The old images are disposed first, so reloading after a theme change does not leak or keep
      // their files open.
      DisposeButtonGraphics(aImageButton);

      string buttonNormal = buttonBaseName + ".png";
      string buttonHoover = buttonBaseName + "_hoover.png";
      string buttonDown = buttonBaseName + "_down.png";
      string buttonDisabled = buttonBaseName + "_disabled.png";
      
      // Any state whose file is missing is left null, e.g. base "Ok" looks for Ok.png,
      // Ok_hoover.png, Ok_down.png and Ok_disabled.png.
      aImageButton.SizeMode = PictureBoxSizeMode.Zoom;
      aImageButton.NormalImage = GetImage(buttonNormal);
      aImageButton.HoverImage = GetImage(buttonHoover);
      aImageButton.DownImage = GetImage(buttonDown);
      aImageButton.DisabledImage = GetImage(buttonDisabled);
    }

    public static void DisposeButtonGraphics(ImageButton aImageButton)
    {
      // Each image is disposed and then cleared, so calling this twice is harmless and no disposed
      // image stays assigned.
      if (aImageButton.NormalImage != null)
      {
        aImageButton.NormalImage.Dispose();
        aImageButton.NormalImage = null;
      }

      if (aImageButton.HoverImage != null)
      {
        aImageButton.HoverImage.Dispose();
        aImageButton.HoverImage = null;
      }

      if (aImageButton.DownImage != null)
      {
        aImageButton.DownImage.Dispose();
        aImageButton.DownImage = null;
      }

      if (aImageButton.DisabledImage != null)
      {
        aImageButton.DisabledImage.Dispose();
        aImageButton.DisabledImage = null;
      }
    }
  }
}
