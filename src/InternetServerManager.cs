using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Godot;

/// <summary>
/// Client of the game's server for online levels. The server address is the project setting
/// network/online_level/address (default http://127.0.0.1:8080).
/// </summary>
public class InternetServerManager
{
    public static InternetServerManager Instance { get; } = new();

    private const string AddressSetting = "network/online_level/address";
    private static readonly System.Net.Http.HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>
    /// Reports the result ("failure", ...) of the online level being played.
    /// </summary>
    public async Task OnlineLevelPost(string result)
    {
        string address = ProjectSettings.GetSetting(AddressSetting, "http://127.0.0.1:8080").AsString();
        string body = JsonSerializer.Serialize(new { level = Global.Instance.currentLevelChoose, result });
        try
        {
            using var content = new StringContent(body, Encoding.UTF8, "application/json");
            using var response = await Client.PostAsync(address.TrimEnd('/') + "/online-level/result", content);
            response.EnsureSuccessStatusCode();
        }
        catch (Exception error)
        {
            GD.PushWarning("[Online] 关卡结果上报失败：" + error.GetBaseException().Message);
        }
    }
}
