using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;

namespace DALVEVAN.ModEditor.ModSystem;

/// <summary>
/// Sends the mod update check: posts each batched request body to the portal and reports each
/// answer to the inbox. The portal address is ValriLioUpdateCheckRequest.Endpoint unless the
/// project setting "mods/update_check/endpoint" names another one.
/// </summary>
internal static class ValriLioUpdateSender
{
    internal const string EndpointSetting = "mods/update_check/endpoint";

    private static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(20) };

    /// <summary>Started on the main thread after the mods are loaded; the answers come back on it.</summary>
    internal static async void Start(ValriLioUpdateInbox inbox)
    {
        string endpoint = Godot.ProjectSettings.GetSetting(EndpointSetting, ValriLioUpdateCheckRequest.Endpoint).AsString();
        try
        {
            await SendAsync(ValriLioUpdateCheckRequest.Create(ModLoader.GetLoadedMods()), inbox, Client, endpoint);
        }
        catch (Exception error)
        {
            Godot.GD.PushWarning("Mod 更新检查失败：" + error.GetBaseException().Message);
        }
    }

    /// <summary>Returns how many answers were reported complete; a failed request leaves its mods unreported.</summary>
    internal static async Task<int> SendAsync(IReadOnlyList<ValriLioUpdateCheckRequest> requests, ValriLioUpdateInbox inbox, HttpClient client, string endpoint)
    {
        int complete = 0;
        foreach (var request in requests)
        {
            using var content = new ByteArrayContent(request.Body);
            content.Headers.ContentType = new("application/json");
            using var response = await client.PostAsync(endpoint, content);
            if (!response.IsSuccessStatusCode) continue;
            using var answer = JsonDocument.Parse(await response.Content.ReadAsByteArrayAsync());
            if (request.ReportResponse(answer.RootElement, inbox)) complete++;
        }
        return complete;
    }
}
