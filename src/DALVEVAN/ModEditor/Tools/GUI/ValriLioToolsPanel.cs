/*
 * Builds the player's mod management page in code and keeps it in step with ValriLioManager.
 * Refresh is the single rebuild path. It re-reads the installed mods, reconciles the shared update
 * inbox and compares the enabled, loaded order with the mods actually applied. It then rebuilds
 * the management state, filters it into the list and restores the previous selection. Every action
 * calls the manager and then Refresh. _sessionOpen gates Refresh: it is set at the end of _Ready
 * and cleared by CloseManagementSession, and the inbox's Changed event drives Refresh only while
 * the panel is in the tree.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALVEVAN.ModEditor.ModSystem;
using DALVEVAN.ModEditor.ModSystem.Validation;
using Godot;

namespace DALVEVAN.ModEditor.Tools.GUI;

/// <summary>
/// The mod tools panel's management page: the installed mods with search and filter, enable,
/// disable, delete, load order, settings and their levels. Every change goes through
/// ValriLioManager and takes effect at the next start.
/// </summary>
public partial class ValriLioToolsPanel : Control
{
    /// <summary>True when the panel is the player's mod manager only, outside the editor; it then offers a back button.</summary>
    public bool ManagementOnly { get; set; }
    /// <summary>Where confirmations open; the panel itself when unset.</summary>
    public Control ManagementConfirmationHost { get; set; }
    /// <summary>
    /// Invoked by the page's buttons; while one is null its button does nothing.
    /// </summary>
    public Action ManagementReturnRequested { get; set; }
    public Action<string> ManagementPlayRequested { get; set; }
    public Action ManagementCreateRequested { get; set; }

    /// <summary>
    /// Empty string when nothing is selected.
    /// </summary>
    public string SelectedManagementModId => _selected?.Entry.Id ?? "";

    /// <summary>
    /// The list's rows, in list order, so an ItemSelected index maps straight into it.
    /// </summary>
    private readonly List<ValriLioPlayerManagementState.Item> _shown = new();
    private IReadOnlyList<XWHostUpdateNotice> _notices = Array.Empty<XWHostUpdateNotice>();
    private ValriLioPlayerManagementState _state;
    private ValriLioPlayerManagementState.Item _selected;
    /// <summary>
    /// False before _Ready and after CloseManagementSession; Refresh does nothing while it is
    /// false.
    /// </summary>
    private bool _sessionOpen;
    private LineEdit _search;
    private OptionButton _filter;
    private ItemList _list;
    private RichTextLabel _details;
    private Button _toggle, _up, _down, _settings, _delete, _play;
    private ConfirmationDialog _confirmation;
    /// <summary>
    /// The settings overlay while it is open, otherwise null or freed.
    /// </summary>
    private Control _utility;

    /// <summary>
    /// Static and not applied by the panel; callers set it on their own controls. It gives an
    /// 18-point default font, a translucent brown panel with a 2px gold border and 8px corners, and
    /// light gold Label and Button text.
    /// </summary>
    public static Theme CreatePlayerManagementTheme()
    {
        var theme = new Theme { DefaultFontSize = 18 };
        var panel = new StyleBoxFlat { BgColor = new Color(0.16f, 0.1f, 0.04f, 0.88f), BorderColor = new Color("f8df9a"), ContentMarginLeft = 10, ContentMarginRight = 10, ContentMarginTop = 8, ContentMarginBottom = 8 };
        panel.SetBorderWidthAll(2);
        panel.SetCornerRadiusAll(8);
        theme.SetStylebox("panel", "PanelContainer", panel);
        theme.SetColor("font_color", "Label", new Color("f8df9a"));
        theme.SetColor("font_color", "Button", new Color("fff3cf"));
        return theme;
    }

    /// <summary>
    /// Paired with _ExitTree so that the shared inbox holds no handler once the panel leaves the
    /// tree.
    /// </summary>
    public override void _EnterTree() => ValriLioUpdateInbox.Shared.Changed += Refresh;

    public override void _ExitTree() => ValriLioUpdateInbox.Shared.Changed -= Refresh;

    /// <summary>
    /// ManagementOnly is read only here, so it must be set before the panel becomes ready for the
    /// back button to appear.
    /// </summary>
    public override void _Ready()
    {
        var page = new HBoxContainer();
        AddChild(page);
        page.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
        page.AddThemeConstantOverride("separation", 16);

        var left = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill, SizeFlagsStretchRatio = 1.2f };
        _search = new LineEdit { PlaceholderText = "搜索名称、ID 或作者" };
        _search.TextChanged += _ => Refresh();
        _filter = new OptionButton();
        // Refresh casts the selected index to ValriLioPlayerManagementState.Filter, so these
        // labels must keep that enum's order.
        foreach (var label in new[] { "全部", "已启用", "运行中", "待生效", "有问题" })
            _filter.AddItem(label);
        _filter.ItemSelected += _ => Refresh();
        _list = new ItemList { SizeFlagsVertical = SizeFlags.ExpandFill };
        _list.ItemSelected += index => Select(_shown[(int)index]);
        left.AddChild(_search);
        left.AddChild(_filter);
        left.AddChild(_list);

        var right = new VBoxContainer { SizeFlagsHorizontal = SizeFlags.ExpandFill };
        _details = new RichTextLabel { BbcodeEnabled = true, SizeFlagsVertical = SizeFlags.ExpandFill };
        var actions = new HFlowContainer();
        _toggle = AddButton(actions, "启用", ToggleEnabled);
        _up = AddButton(actions, "上移", () => Move(-1));
        _down = AddButton(actions, "下移", () => Move(1));
        _settings = AddButton(actions, "设置", OpenSettings);
        _delete = AddButton(actions, "删除", ConfirmDelete);
        _play = AddButton(actions, "游玩关卡", () => ManagementPlayRequested?.Invoke(SelectedManagementModId));
        var bottom = new HBoxContainer();
        AddButton(bottom, "创建 Mod", () => ManagementCreateRequested?.Invoke());
        if (ManagementOnly)
            AddButton(bottom, "返回", () => ManagementReturnRequested?.Invoke());
        right.AddChild(_details);
        right.AddChild(actions);
        right.AddChild(bottom);
        page.AddChild(left);
        page.AddChild(right);

        // Opening the session last keeps any Refresh triggered while the controls are still being
        // built from running.
        _sessionOpen = true;
        Refresh();
    }

    private static Button AddButton(Container parent, string text, Action pressed)
    {
        var button = new Button { Text = text };
        button.Pressed += pressed;
        parent.AddChild(button);
        return button;
    }

    /// <summary>Re-reads the installed mods and their update notices and keeps the selection on the same package when it is still listed.</summary>
    private void Refresh()
    {
        if (!_sessionOpen)
            return;
        var entries = ValriLioManager.List();
        ValriLioUpdateInbox.Shared.ReconcileInstalled(entries);
        _notices = ValriLioUpdateInbox.Shared.Snapshot(ValriLioUpdateScope.ModManagement);
        // Ids of the applied mods in their loaded order. orderChanged is true when the enabled,
        // loaded entries in listed order differ from this, ignoring case; for example, a list of
        // A,B with B,A running, or a different count.
        var running = ModLoader.GetLoadedMods().Where(mod => mod.Applied).Select(mod => mod.LoadedId);
        bool orderChanged = !entries.Where(entry => entry.Enabled && entry.Loaded).Select(entry => entry.Id).SequenceEqual(running, StringComparer.OrdinalIgnoreCase);
        // No validation issues are supplied here, so problems come only from what the state
        // derives from the entries.
        _state = new ValriLioPlayerManagementState(entries, Array.Empty<XWValidationIssue>(), orderChanged);
        // The old selection's key is captured before _shown is rebuilt.
        string key = ValriLioPlayerManagementState.Key(_selected?.Entry);
        _shown.Clear();
        _shown.AddRange(_state.Match(_search.Text, (ValriLioPlayerManagementState.Filter)_filter.Selected));
        _list.Clear();
        foreach (var item in _shown)
            _list.AddItem($"{item.Entry.DisplayName}  [{item.Entry.EffectiveState}]{(item.Pending ? " *" : "")}{(item.HasProblems ? " !" : "")}{(Notice(item.Entry) != null ? " ↑" : "")}");
        int index = _shown.FindIndex(item => ValriLioPlayerManagementState.Key(item.Entry).Equals(key, StringComparison.OrdinalIgnoreCase));
        // If the previous package is no longer shown, the first row (or null when the list is
        // empty) becomes _selected without being highlighted in the list.
        Select(index >= 0 ? _shown[index] : _shown.FirstOrDefault());
        if (index >= 0)
            _list.Select(index);
    }

    /// <summary>
    /// Without a selection, or for a mod pending deletion, all six action buttons are disabled.
    /// Settings is also disabled when there is no manifest or no settings; the |= keeps the earlier
    /// disable. The details use BBCode: gold pending reasons, red issues and a green update notice.
    /// </summary>
    private void Select(ValriLioPlayerManagementState.Item item)
    {
        _selected = item;
        foreach (var button in new[] { _toggle, _up, _down, _settings, _delete, _play })
            button.Disabled = item == null || item.Entry.PendingDelete;
        if (item == null)
        {
            _details.Text = _state.Items.Count == 0 ? "尚未安装 Mod。" : "没有符合条件的 Mod。";
            return;
        }
        var entry = item.Entry;
        _toggle.Text = entry.Enabled ? "停用" : "启用";
        // The null-conditional yields null for a missing manifest, which the "null or 0" pattern
        // covers.
        _settings.Disabled |= entry.Manifest?.Settings.Count is null or 0;
        _details.Text = $"[b]{entry.DisplayName}[/b]  {entry.Version}\nID：{entry.Id}\n作者：{entry.Manifest?.Author}\n状态：{entry.EffectiveState}"
            + string.Concat(item.PendingReasons.Select(reason => "\n[color=#f8df9a]· " + reason + "[/color]"))
            + string.Concat(item.Issues.Select(issue => "\n[color=#ff8a78]· " + issue.Message + "[/color]"))
            + (Notice(entry) is { } notice ? $"\n[color=#a8e68a]· 有新版本 {notice.LatestVersion}{(notice.Notes.Length > 0 ? "：" + notice.Notes : "")}[/color]" : "");
    }

    /// <summary>
    /// The first notice whose mod id matches, ignoring case; null when none does.
    /// </summary>
    private XWHostUpdateNotice Notice(ValriLioManager.ModEntry entry)
        => _notices.FirstOrDefault(notice => notice.ModId.Equals(entry.Id, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Looks only among the currently shown, filtered rows; a null id counts as empty, and an id
    /// not found leaves the selection as it was.
    /// </summary>
    public void SelectManagementMod(string id)
    {
        int index = _shown.FindIndex(item => item.Entry.Id.Equals(id ?? "", StringComparison.OrdinalIgnoreCase));
        if (index < 0)
            return;
        _list.Select(index);
        Select(_shown[index]);
    }

    /// <summary>
    /// Needs a selection, which the disabled buttons ensure.
    /// </summary>
    private void ToggleEnabled()
    {
        ValriLioManager.SetEnabled(_selected.Entry.Id, !_selected.Entry.Enabled);
        Refresh();
    }

    /// <summary>Swaps the selected mod with its neighbour in the full load order, not only the filtered list.</summary>
    private void Move(int step)
    {
        var ids = _state.Items.Select(item => item.Entry.Id).ToList();
        int index = ids.FindIndex(id => id.Equals(_selected.Entry.Id, StringComparison.OrdinalIgnoreCase));
        if (index + step < 0 || index + step >= ids.Count)
            return;
        (ids[index], ids[index + step]) = (ids[index + step], ids[index]);
        ValriLioManager.Reorder(ids);
        Refresh();
    }

    /// <summary>
    /// The entry is captured now, so the dialog deletes the mod that was chosen when it opened even
    /// if the selection changes meanwhile. A new dialog is made on each request and added to
    /// ManagementConfirmationHost, or to the panel.
    /// </summary>
    private void ConfirmDelete()
    {
        var entry = _selected.Entry;
        _confirmation = new ConfirmationDialog { DialogText = $"删除 {entry.DisplayName}？安装包将在重启后删除。", Exclusive = true };
        _confirmation.Confirmed += () =>
        {
            ValriLioManager.Delete(entry);
            CloseConfirmation();
            Refresh();
        };
        _confirmation.Canceled += CloseConfirmation;
        (ManagementConfirmationHost ?? this).AddChild(_confirmation);
        _confirmation.PopupCentered();
    }

    /// <summary>
    /// IsInstanceValid covers both a null and an already freed dialog; QueueFree defers the free to
    /// the end of the frame.
    /// </summary>
    private void CloseConfirmation()
    {
        if (IsInstanceValid(_confirmation))
            _confirmation.QueueFree();
        _confirmation = null;
    }

    /// <summary>
    /// Returns whether a dialog was open and has now been closed.
    /// </summary>
    public bool TryCancelManagementConfirmation()
    {
        if (!IsInstanceValid(_confirmation))
            return false;
        CloseConfirmation();
        return true;
    }

    /// <summary>The settings page over the list: one field per setting, edited in a settings draft and saved through the settings service.</summary>
    private void OpenSettings()
    {
        var manifest = _selected.Entry.Manifest!;
        var editor = new ValriLioSettingsEditor(manifest);
        var draft = new ValriLioSettingsDraft(editor);
        var panel = new PanelContainer();
        var rows = new VBoxContainer();
        var status = new Label { Text = editor.Diagnostic };
        rows.AddChild(new Label { Text = manifest.Name + " 设置" });
        // Rows follow their visibleWhen/enabledWhen conditions, re-evaluated after every change.
        var fields = new List<(string Key, HBoxContainer Row, Control Input)>();
        void ApplyConditions()
        {
            foreach (var (fieldKey, fieldRow, input) in fields)
            {
                fieldRow.Visible = draft.Visible(fieldKey);
                if (input is BaseButton button) button.Disabled = !draft.Enabled(fieldKey);
                else if (input is LineEdit line) line.Editable = draft.Enabled(fieldKey);
            }
        }
        void Change(string fieldKey, object value)
        {
            draft.Set(fieldKey, value);
            ApplyConditions();
        }
        foreach (var definition in editor.Definitions)
        {
            string key = definition.Key;
            var row = new HBoxContainer();
            row.AddChild(new Label { Text = ValriLioSettingsDraft.DisplayName(definition), CustomMinimumSize = new Vector2(220f, 0f) });
            object saved = draft.Values.GetValueOrDefault(key);
            // Display rows still go into fields; ApplyConditions then only toggles their
            // visibility, since a Label is neither a BaseButton nor a LineEdit.
            if (definition.IsDisplay)
                row.AddChild(new Label { Text = definition.Content, AutowrapMode = TextServer.AutowrapMode.WordSmart, SizeFlagsHorizontal = SizeFlags.ExpandFill });
            else if (definition.Type == "bool")
            {
                var check = new CheckBox { ButtonPressed = saved is true };
                check.Toggled += pressed => Change(key, pressed);
                row.AddChild(check);
            }
            else if (definition.Type == "enum")
            {
                var options = new OptionButton();
                foreach (var option in definition.Options)
                    options.AddItem(ValriLioSettingsDraft.OptionLabel(definition, option.Value));
                // FindIndex gives -1 when the saved value is not a string or not among the
                // options, and the option button then shows no selection.
                options.Selected = definition.Options.FindIndex(option => option.Value == saved as string);
                options.ItemSelected += index => Change(key, definition.Options[(int)index].Value);
                row.AddChild(options);
            }
            else
            {
                // Multienum values are typed comma-separated, colours as #RRGGBBAA.
                var text = new LineEdit
                {
                    Text = saved switch { IEnumerable<string> list => string.Join(",", list), Color color => "#" + color.ToHtml(true), _ => Convert.ToString(saved) ?? "" },
                    SizeFlagsHorizontal = SizeFlags.ExpandFill
                };
                // Multienum text is split on commas, trimmed and stripped of empty parts, so "a,
                // b,,c" becomes ["a","b","c"]; every other type is passed to the draft as the raw
                // string.
                text.TextChanged += value => Change(key, definition.Type == "multienum" ? value.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) : value);
                row.AddChild(text);
            }
            // Child 1 is the input because the label was added first.
            fields.Add((key, row, row.GetChild<Control>(1)));
            rows.AddChild(row);
        }
        // Applied once so rows start in their proper state before any change.
        ApplyConditions();
        var buttons = new HBoxContainer();
        AddButton(buttons, "保存", () =>
        {
            // Saving is refused while the draft has errors; each error is shown with its setting's
            // display name.
            if (draft.Errors.Count > 0)
            {
                status.Text = string.Join("\n", draft.Errors.Select(error => $"{ValriLioSettingsDraft.DisplayName(draft.Definitions[error.Key])}：{error.Value}"));
                return;
            }
            // The service's result message is shown, and Refresh updates the list with the saved
            // state.
            status.Text = ValriLioSettingsService.Save(manifest, draft.Values).Message;
            Refresh();
        });
        AddButton(buttons, "返回", () => TryClosePlayerUtility());
        rows.AddChild(status);
        rows.AddChild(buttons);
        var scroll = new ScrollContainer { FollowFocus = true };
        rows.SizeFlagsHorizontal = SizeFlags.ExpandFill;
        scroll.AddChild(rows);
        panel.AddChild(scroll);
        // Added last, so the overlay covers the whole page until TryClosePlayerUtility frees it.
        _utility = panel;
        AddChild(panel);
        panel.SetAnchorsAndOffsetsPreset(LayoutPreset.FullRect);
    }

    /// <summary>
    /// Returns whether an overlay was open and has now been queued for freeing.
    /// </summary>
    public bool TryClosePlayerUtility()
    {
        if (!IsInstanceValid(_utility))
            return false;
        _utility.QueueFree();
        _utility = null;
        return true;
    }

    /// <summary>Ends the page: closes what it opened and stops reacting to its controls.</summary>
    public void CloseManagementSession()
    {
        TryCancelManagementConfirmation();
        TryClosePlayerUtility();
        // After this, Refresh returns at once; only _Ready sets the flag again.
        _sessionOpen = false;
        _selected = null;
    }
}
