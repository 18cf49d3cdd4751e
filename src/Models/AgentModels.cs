/*
 * Holds the state the local agent reports over its control channel, plus the enum for its start-up
 * stage. AgentStatus is filled by JSON deserialization of each status message. Its strings
 * therefore default to empty and its lists to empty lists, not null, when a field is missing.
 * AgentSession and AgentController add read-only labels computed from their raw fields for display
 * binding.
 */
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;

namespace RalneVex.Desktop.Models;

/// <summary>この PC のエージェントの起動の段階。既定は止まっている。</summary>
public enum AgentState { Stopped, Starting, Running, Failed }

/// <summary>エージェントが変わるたびに送ってくる状態(制御チャネルの status)。</summary>
public sealed class AgentStatus
{
    public List<AgentAsk> Asks { get; set; } = [];
    public string ID { get; set; } = "";
    public string AutoPasscode { get; set; } = "";
    public bool Sharing { get; set; }
    public bool NoticeBar { get; set; }
    public bool AllowAsk { get; set; }
    public bool Connected { get; set; }
    /// <summary>"auto" | "fixed" | "both"</summary>
    public string PasscodeMode { get; set; } = "auto";
    public bool HasFixed { get; set; }
    public string Name { get; set; } = "";
    public string Server { get; set; } = "";
    public string Version { get; set; } = "";
    public string Platform { get; set; } = "";
    public string Video { get; set; } = "";
    public string Encoder { get; set; } = "";
    public int FPS { get; set; }
    public double Scale { get; set; }
    public int Kbps { get; set; }
    public List<AgentMonitor> Monitors { get; set; } = [];
    public List<AgentSession> Sessions { get; set; } = [];
    public List<AgentController> Controllers { get; set; } = [];
    /// <summary>同意を待っている利用許諾。同意済みなら null。</summary>
    public AgentEula? EulaRequired { get; set; }
    public bool AudioOn { get; set; }
    public string AudioSource { get; set; } = "";
}

public sealed class AgentMonitor
{
    public string Name { get; set; } = "";
    public int W { get; set; }
    public int H { get; set; }
    public bool Primary { get; set; }
}

/// <summary>許可を待っている接続の求め。</summary>
public sealed class AgentAsk
{
    public string SID { get; set; } = "";
    public string Name { get; set; } = "";
    public string IP { get; set; } = "";
}

/// <summary>いまこの PC に繋いでいるセッション。</summary>
public sealed class AgentSession
{
    public string SID { get; set; } = "";
    /// <summary>始まった時刻(Unix 秒)。</summary>
    public long Since { get; set; }
    public string Display { get; set; } = "";
    public string Detail { get; set; } = "";
    public string Transport { get; set; } = "";
    public bool Input { get; set; }
    public bool Clip { get; set; }
    public bool Files { get; set; }
    /// <summary>相手のアイコンの URI。ないときは空。</summary>
    public string Icon { get; set; } = "";

    /// <summary>
    /// Only the value "relay" gets a translated label; any other transport name is shown exactly as
    /// sent.
    /// </summary>
    public string TransportLabel => Transport == "relay" ? "リレー経由" : Transport;
    /// <summary>
    /// Since is converted to local time and only hours and minutes are kept. A session whose local
    /// start is 09:05 shows "09:05 から", with no date even for an earlier day.
    /// </summary>
    public string SinceLabel => DateTimeOffset.FromUnixTimeSeconds(Since).ToLocalTime().ToString("HH:mm") + " から";
    public string PermLabel => Input ? "操作できます" : "見るだけ";
    public bool HasIcon => Icon.Length > 0;
    /// <summary>
    /// Icon must be an absolute URI, because the Uri constructor throws on a relative string.
    /// </summary>
    public ImageSource? IconImage => HasIcon ? new BitmapImage(new Uri(Icon)) : null;
}

/// <summary>パスコードなしで繋いでよい操作側(公開鍵)。</summary>
public sealed class AgentController
{
    public string Label { get; set; } = "";
    public string Pub { get; set; } = "";
    /// <summary>
    /// A key longer than 16 characters is cut to its first 16 plus an ellipsis; a key of 16 or
    /// fewer is shown whole.
    /// </summary>
    public string Summary => Pub.Length > 16 ? Pub[..16] + "…" : Pub;
}

/// <summary>同意を求める利用許諾の版。</summary>
public sealed class AgentEula
{
    public string Hash { get; set; } = "";
    public string Version { get; set; } = "";
    public string Body { get; set; } = "";
}
