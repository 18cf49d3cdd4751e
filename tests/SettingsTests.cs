/*
 * Round-trips AppSettings through its settings file and checks device-ID formatting. The
 * collection keeps these tests from running alongside others that touch the same file.
 */
using RalneVex.Desktop.Models;
using RalneVex.Desktop.Services;
using Xunit;

namespace RalneVex.Desktop.Tests;

[Collection("settings file")]
public class SettingsTests
{
    [Fact]
    public void Settings_are_saved_and_loaded_back_with_the_recent_list_newest_first()
    {
        var s = new AppSettings { ServerUrl = "http://127.0.0.1:5999", Preset = "speed" };
        // Adds IDs 000000000 to 000000021. With the list capped at 20, 0 and 1 drop off, then
        // re-adding 5 moves it to the front under its new name without a duplicate. No save is
        // called, so Load must see what AddRecent wrote.
        for (int i = 0; i < 22; i++) s.AddRecent($"{i:D9}", "pc" + i);
        s.AddRecent("000000005", "again");

        var back = AppSettings.Load();

        Assert.Equal("http://127.0.0.1:5999", back.ServerUrl);
        Assert.Equal("speed", back.Preset);
        Assert.Equal(20, back.Recent.Count);
        Assert.Equal(["000000005", "000000021", "000000020"], back.Recent.Take(3).Select(r => r.ID));
        Assert.Equal("again", back.Recent[0].Name);
        Assert.Single(back.Recent, r => r.ID == "000000005");
        Assert.DoesNotContain(back.Recent, r => r.ID == "000000001");
    }

    [Theory]
    [InlineData("")]
    [InlineData("{ \"server_url\": ")]
    [InlineData("null")]
    public void A_broken_or_empty_settings_file_gives_the_defaults(string text)
    {
        // An empty file, cut-off JSON and a JSON null all have to yield the defaults instead of
        // throwing.
        Directory.CreateDirectory(AppSettings.Dir);
        File.WriteAllText(AppSettings.FilePath, text);

        var s = AppSettings.Load();

        Assert.Equal(AppSettings.DefaultServer, s.ServerUrl);
        Assert.Equal("balanced", s.Preset);
        Assert.Empty(s.Recent);
    }

    [Fact]
    public void Device_ids_are_grouped_in_threes_as_the_id_box_shows_them()
    {
        Assert.Equal("123 456 789", Fmt.DeviceId("123456789"));
        Assert.Equal("123 4", Fmt.DeviceId("1234"));
    }
}
