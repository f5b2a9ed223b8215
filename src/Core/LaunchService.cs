/*
 * Talks to the web API through form posts. ReportAsync sends a finding and logs any failure
 * instead of throwing. LaunchAsync asks launch.php for a ticket and starts the game exe from the
 * game folder with that ticket as its only argument. If the API is unreachable, answers with an
 * error status or takes more than ten seconds, AllowStartWithoutTicket decides whether the game
 * starts with no argument. A ban or an empty ticket leaves the game unstarted and passes the
 * server's message on.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ZenbeTra.Core;

/// <summary>
/// Started is true only after Process.Start returned; on success Message is empty.
/// </summary>
public sealed record LaunchResult(bool Started, bool Banned, string Message);

/// <summary>Meldet Befunde an die Web-API und startet das Spiel mit einem Ticket von dort.</summary>
public sealed class LaunchService
{
    private readonly PatcherConfig _cfg;
    private readonly HttpClient _http;

    public LaunchService(PatcherConfig cfg, HttpClient http) { _cfg = cfg; _http = http; }

    /// <summary>Ein Fehler wird nur protokolliert, nie geworfen.</summary>
    public async Task ReportAsync(string kind, string detail)
    {
        try
        {
            using var response = await PostAsync("report.php", new()
            {
                ["kind"] = kind, ["detail"] = detail, ["version"] = PatcherConfig.Version, ["machine"] = Environment.MachineName
            });
            // An error status counts as a failure and is logged like a network error.
            response.EnsureSuccessStatusCode();
        }
        catch (Exception e) { Log.Warn("Meldung fehlgeschlagen: " + e.Message); }
    }

    public async Task<LaunchResult> LaunchAsync(string version)
    {
        Answer answer;
        try
        {
            using var response = await PostAsync("launch.php", new() { ["version"] = version, ["machine"] = Environment.MachineName });
            // An error status throws HttpRequestException here and so takes the no-ticket path
            // below.
            response.EnsureSuccessStatusCode();
            // A body of "null" gives a default Answer with an empty ticket, which ends as not
            // started with an empty message. A body that is not JSON throws JsonException, which
            // the filter below does not catch.
            answer = JsonSerializer.Deserialize<Answer>(await response.Content.ReadAsStringAsync(), Json.Options) ?? new();
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            Log.Warn("Startserver: " + e.Message);
            // The ten-second cancel in PostAsync arrives as TaskCanceledException and lands here
            // too.
            return _cfg.AllowStartWithoutTicket ? Start(null)
                : new(false, false, "Der Startserver ist nicht erreichbar. Bitte versuche es später erneut.");
        }
        // The ban is checked first, so a banned answer is never started even when it carries a
        // ticket.
        if (answer.Banned) return new(false, true, answer.Message);
        return string.IsNullOrEmpty(answer.Ticket) ? new(false, false, answer.Message) : Start(answer.Ticket);
    }

    private async Task<HttpResponseMessage> PostAsync(string endpoint, Dictionary<string, string> fields)
    {
        // Ten seconds, so a hanging API does not hold up the start for the shared client's timeout.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // Trimming the slash makes ".../api" and ".../api/" both give ".../api/launch.php".
        return await _http.PostAsync(_cfg.ApiUrl.TrimEnd('/') + "/" + endpoint, new FormUrlEncodedContent(fields), cancel.Token);
    }

    private LaunchResult Start(string? ticket)
    {
        try
        {
            var start = new ProcessStartInfo(Path.Combine(PatcherConfig.GameDir, _cfg.GameExe)) { WorkingDirectory = PatcherConfig.GameDir };
            if (ticket != null) start.ArgumentList.Add(ticket);
            // Only the Process handle is disposed; the started game keeps running.
            using var process = Process.Start(start);
            Log.Info(ticket == null ? "Spiel ohne Ticket gestartet" : "Spiel gestartet");
            return new(true, false, "");
        }
        catch (Exception e) when (e is Win32Exception or InvalidOperationException)
        {
            Log.Error("Spielstart: " + e.Message);
            return new(false, false, "Das Spiel konnte nicht gestartet werden: " + e.Message);
        }
    }

    private sealed class Answer
    {
        /// <summary>
        /// The defaults make a missing field read as an empty ticket and message.
        /// </summary>
        public string Ticket { get; set; } = "";
        public bool Banned { get; set; }
        public string Message { get; set; } = "";
    }
}
