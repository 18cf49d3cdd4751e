using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using System.Net.Http.Json;
using System.Text.Json;

namespace RalneVex.Desktop.Pages;

/// <summary>
/// 원격 세션을 시작하는 데 필요한 접속 정보.
/// </summary>
/// <param name="ServerUrl">서버 주소.</param>
/// <param name="DeviceId">장치 id.</param>
/// <param name="DeviceName">장치 이름.</param>
/// <param name="Passcode">접속 코드.</param>
/// <param name="OrgToken">조직 등록 토큰.</param>
/// <param name="Preset">기능 묶음 키.</param>
public sealed record SessionParams(
    string ServerUrl, string DeviceId, string DeviceName,
    string Passcode, string OrgToken, string Preset);
