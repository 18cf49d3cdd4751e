/*
 * Represents one row of the device list, combining server-reported fields with display labels and
 * an optional thumbnail. The thumbnail arrives as JPEG bytes from ServerApi. It is copied into an
 * in-memory stream and decoded into a BitmapImage. Any failure is only logged, so the row stays
 * without a picture.
 */
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using RalneVex.Desktop.Services;
using Windows.Security.Cryptography;
using Windows.Storage.Streams;

namespace RalneVex.Desktop.Models;

/// <summary>端末一覧の一行。</summary>
public sealed class DeviceRow
{
    public string Id { get; init; } = "";
    public string Name { get; set; } = "";
    public string Platform { get; init; } = "";
    public bool Online { get; set; }
    public bool Favorite { get; init; }

    public string StarLabel => Favorite ? "★" : "☆";
    public string IdLabel => Fmt.DeviceId(Id);
    public string OnlineLabel => Online ? "● オンライン" : "○ オフライン";

    public ImageSource? ThumbImage { get; private set; }
    public bool HasThumb { get; private set; }

    /// <summary>サーバーから縮小画像を引く。ないとき・引けないときは出さないだけで、一覧は止めない。</summary>
    public async Task LoadThumbAsync(ServerApi api)
    {
        try
        {
            var jpeg = await api.GetThumbnailAsync(Id);
            // A null result (nothing on the server) and an empty array both return here, leaving
            // HasThumb false.
            if (jpeg is not { Length: > 0 }) return;
            using var stream = new InMemoryRandomAccessStream();
            await stream.WriteAsync(CryptographicBuffer.CreateFromByteArray(jpeg));
            // Writing leaves the stream position at the end, so it is rewound before the image
            // reads from it.
            stream.Seek(0);
            var bmp = new BitmapImage();
            await bmp.SetSourceAsync(stream);
            ThumbImage = bmp;
            HasThumb = true;
        }
        catch (Exception ex) { Log.Write($"thumb {Id}: {ex.Message}"); }
    }
}
