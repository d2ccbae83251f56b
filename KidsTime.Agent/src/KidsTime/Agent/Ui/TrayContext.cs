/*
 * The agent's tray icon. Its menu shows the status and is refreshed each time it opens; timers
 * drive the service's tick and sync, and each notice is shown as a balloon. There is no exit item:
 * the child cannot stop the agent from here.
 */
using KidsTime.Agent.Core;

namespace KidsTime.Agent.Ui;

public sealed class TrayContext : ApplicationContext
{
    readonly AgentService service;
    readonly NotifyIcon icon = new() { Icon = SystemIcons.Shield, Text = "KidsTime", ContextMenuStrip = new ContextMenuStrip() };
    readonly System.Windows.Forms.Timer tickTimer = new() { Interval = 5000 };
    readonly System.Windows.Forms.Timer syncTimer = new() { Interval = 60000 };

    public TrayContext(AgentService service)
    {
        this.service = service;
        icon.ContextMenuStrip.Opening += (_, _) => ShowStatus();
        tickTimer.Tick += (_, _) => ShowNotices(service.Tick().Notices);
        syncTimer.Tick += async (_, _) => await service.SyncAsync();
        ShowStatus();
        icon.Visible = true;
        tickTimer.Start();
        syncTimer.Start();
        _ = service.SyncAsync();
    }

    void ShowStatus()
    {
        var status = service.Status();
        var items = icon.ContextMenuStrip.Items;
        items.Clear();
        items.Add(status.DeviceName);
        items.Add(status.Enforcing ? "Правила родителя действуют" : "Правил от родителя ещё нет");
        items.Add("Связь: " + status.Connection);
        items.Add(new ToolStripSeparator());
        foreach (var line in status.Summary) items.Add(line);
        foreach (ToolStripItem item in items) item.Enabled = false;
    }

    void ShowNotices(IReadOnlyList<Notice> notices)
    {
        foreach (var notice in notices)
            icon.ShowBalloonTip(10000, notice.Title, notice.Text, notice.Kind == NoticeKind.Warning ? ToolTipIcon.Warning : ToolTipIcon.Info);
    }
}
