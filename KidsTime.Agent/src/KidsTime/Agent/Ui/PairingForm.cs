/*
 * The parent's dialog that connects this PC to the parents' server with a pairing code. On
 * success it saves device.json and closes with OK; otherwise it says what went wrong and stays open.
 */
using System.Net;
using System.Text.Json;
using KidsTime.Shared;

namespace KidsTime.Agent.Ui;

public sealed class PairingForm : Form
{
    readonly AgentFiles files;
    readonly string server;
    readonly TextBox code = new() { Location = new Point(12, 36), Width = 300 };
    readonly Button connect = new() { Text = "Подключить", Location = new Point(12, 66), Width = 120 };
    readonly Label message = new() { Location = new Point(12, 100), Size = new Size(300, 40) };

    public PairingForm(AgentFiles files, string server)
    {
        this.files = files;
        this.server = server;
        Text = "KidsTime: подключение компьютера";
        ClientSize = new Size(324, 150);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(new Label { Text = "Код подключения из кабинета родителя:", Location = new Point(12, 12), AutoSize = true });
        Controls.AddRange([code, connect, message]);
        AcceptButton = connect;
        // The button is disabled while PairAsync runs, so repeated clicks cannot send overlapping
        // requests.
        connect.Click += async (_, _) => await PairAsync(code.Text);
    }

    public async Task PairAsync(string pairingCode)
    {
        // A blank code never reaches the server; the dialog only shows a message.
        if (string.IsNullOrWhiteSpace(pairingCode))
        {
            message.Text = "Введите код подключения.";
            return;
        }

        connect.Enabled = false;
        try
        {
            // The code is trimmed, and the PC's name and agent version go with it.
            var request = new PairRequest(pairingCode.Trim(), Environment.MachineName, AgentService.Version);
            using var response = await AgentService.Http.PostAsync(server.TrimEnd('/') + "/api/pair", AgentService.JsonBody(request));
            // A 404 is read as a rejected code. The dialog stays open, and device.json is not
            // written.
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                message.Text = "Код не подошёл. Проверьте его в кабинете родителя.";
                return;
            }
            // Any other failure status throws and is reported as the server not answering.
            response.EnsureSuccessStatusCode();
            var pair = JsonSerializer.Deserialize<PairResponse>(await response.Content.ReadAsStringAsync(), AgentFiles.Json)!;
            // The URL used for pairing is the one saved, so later syncs go to the same server.
            files.SaveDevice(new DeviceConfig(server, pair.MachineId, pair.MachineToken, pair.MachineName));
            Log.Info($"компьютер подключён как «{pair.MachineName}»");
            // Setting DialogResult on a modal form closes it with OK.
            DialogResult = DialogResult.OK;
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException or JsonException)
        {
            message.Text = "Сервер не отвечает. Проверьте интернет и попробуйте ещё раз.";
            Log.Problem("pair", e.Message);
        }
        finally
        {
            // The button is re-enabled on every path, including the early return after a 404.
            connect.Enabled = true;
        }
    }
}
