using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using Windows.Storage.Streams;
using Windows.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace RalneVex.Desktop.Viewer;

/// <summary>One encoded video frame: payload + flags. Immutable.</summary>
public sealed record VideoFrame(byte[] Data, bool Key, int DurMs, int Width, int Height);

/// <summary>One JPEG frame: a complete JPEG image + its dimensions. Immutable.</summary>
public sealed record JpegFrame(byte[] Data, int Width, int Height, bool IsStill);
