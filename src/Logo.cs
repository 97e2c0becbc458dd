/*
 * Returns the logo image, loaded from the packed application resource Assets/logo.png.
 */
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CellTool;

/// <summary>首页的 Logo，图片编进程序的资源里（Assets/logo.png，目前是一张空白占位图）。</summary>
public static class Logo
{
    public static ImageSource Image() =>
        new BitmapImage(new Uri("pack://application:,,,/Assets/logo.png", UriKind.Absolute));
}
