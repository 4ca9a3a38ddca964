/*
 * Declares user32 imports for the focused window, its class name and sending window messages, and
 * the IDO interface, which ADDWS implements.
 */
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms; 
using Newtonsoft.Json;

namespace HaloBatch {
  public interface IDO {
    void IT();
  }

  public static class Util1
  {
    [DllImport("user32.dll")]
    public static extern int GetFocus();

    [DllImport("user32.dll")]
    public static extern int SendMessage (int hWnd, int wMsg, int wParam, int lParam);

    [DllImport("user32.dll", SetLastError=true, CharSet=CharSet.Auto)]
    public static extern int GetClassName(int hWnd, StringBuilder lpClassName, int nMaxCount); 

  }

  /// <summary>
  /// SendMessage is declared in separate classes so each lParam type (int, string, StringBuilder)
  /// gets its own extern signature; the StringBuilder one suits WM_GETTEXT, which writes into the
  /// buffer.
  /// </summary>
  public static class Util1S
  {
    [DllImport("user32.dll", CharSet=CharSet.Auto)]
    public static extern int SendMessage (int hWnd, int wMsg, int wParam, string lParam);
  }

  public static class Util1SB
  {
    [DllImport("user32.dll", CharSet=CharSet.Auto)]
    public static extern int SendMessage (int hWnd, int wMsg, int wParam, StringBuilder lParam);
  }

  /// <summary>
  /// Standard Win32 message codes for setting text, getting text and selecting a range in an edit
  /// control.
  /// </summary>
  public static class Wmsg
  {
    public const int WM_SETTEXT = 0x000C;
    public const int WM_GETTEXT = 0x000D;
    public const int EM_SETSEL = 0x00B1;
  }
}
