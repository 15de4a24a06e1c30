/*
 * Builds a Rhino docked panel in Eto that drives a MainViewModel built from the plugin's shared
 * State, Http and Executor. Text controls bind two-way to view-model properties through
 * DataContext, while dropdowns and the checkbox push values in through change handlers. Several
 * PropertyChanged subscriptions push view-model state back into enabled flags, visibility and
 * labels. Login, run and apply-feedback go through SafeRun, so their exceptions end up in
 * StatusText and cancellation stays silent. The model list loads asynchronously, and the dropdown
 * is rebuilt on the UI thread whenever ModelsRefreshed fires.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino.UI;
using CalmeNo.Plugin.UI.ViewModels;

namespace CalmeNo.Plugin.UI;

/// <summary>
/// MVVM panel for SolraNix. Account, prompt entry, run controls, status,
/// and an inline Review/Edit section that appears between phases of a run.
/// </summary>
[System.Runtime.InteropServices.Guid("8C5F8A50-8B6B-4F9D-9B17-3F5A21C4F800")]
public class SolraNixPanel : Panel
{
    /// <summary>
    /// Type.GUID reads the Guid attribute on the class, so PanelId always equals that attribute
    /// value, and changing the attribute changes the id.
    /// </summary>
    public static readonly System.Guid PanelId = typeof(SolraNixPanel).GUID;
    /// <summary>
    /// One view model serves the panel's whole lifetime: every handler in Build captures it, and it
    /// is also the DataContext the bindings resolve against.
    /// </summary>
    private readonly MainViewModel _vm;

    public SolraNixPanel()
    {
        // SolraNixPlugin.Instance must already be set when the panel is constructed, because its
        // State, Http and Executor are handed straight to the view model.
        var plugin = SolraNixPlugin.Instance;
        _vm = new MainViewModel(plugin.State, plugin.Http, plugin.Executor);
        Build();
    }

    /// <summary>
    /// Every UI-triggered async action funnels through here so a thrown exception is
    /// surfaced into the Status label instead of silently swallowed (or an unobserved
    /// task fault). async void is deliberately NEVER used.
    /// </summary>
    private void SafeRun(System.Func<System.Threading.Tasks.Task> action) => _ = RunGuardedAsync(action);

    /// <summary>
    /// SafeRun discards this task, so nothing may escape it. Every exception from action is caught
    /// here, because a fault on a discarded task would go unobserved.
    /// </summary>
    private async System.Threading.Tasks.Task RunGuardedAsync(System.Func<System.Threading.Tasks.Task> action)
    {
        try
        {
            await action();
        }
        catch (System.OperationCanceledException)
        {
            // User-initiated stop via the Cancel button — not an error to surface.
        }
        catch (System.Exception ex)
        {
            // The inner try covers a throwing StatusText setter or one of its PropertyChanged
            // handlers. For example, an InvalidOperationException("busy") shows as "❌
            // InvalidOperationException: busy".
            try { _vm.StatusText = $"❌ {ex.GetType().Name}: {ex.Message}"; } catch { /* swallow secondary */ }
        }
    }

    private void Build()
    {
        // -------- Account section --------
        var usernameBox = new TextBox { PlaceholderText = "Username or email" };
        // Two-way bindings made with BindDataContext only pick up values once DataContext is
        // assigned at the end of Build.
        usernameBox.TextBinding.BindDataContext((MainViewModel m) => m.Username, DualBindingMode.TwoWay);
        var passwordBox = new PasswordBox();
        passwordBox.TextBinding.BindDataContext((MainViewModel m) => m.Password, DualBindingMode.TwoWay);
        var loginBtn = new Button { Text = "Log in" };
        // Login is async and guarded. Logout is synchronous and called directly, so an exception
        // from it does not reach the status label.
        loginBtn.Click += (_, _) => SafeRun(() => _vm.LoginAsync());
        var logoutBtn = new Button { Text = "Log out" };
        logoutBtn.Click += (_, _) => _vm.Logout();
        var authStatus = new Label { Text = "(not logged in)" };
        var signupLink = new LinkButton { Text = "No account? Sign up at accounts.example" };
        // UseShellExecute = true makes the OS open the address with its default handler. With it
        // false, modern .NET tries to launch the string as an executable.
        signupLink.Click += (_, _) => System.Diagnostics.Process.Start(
            new System.Diagnostics.ProcessStartInfo("https://accounts.example/register.html") { UseShellExecute = true });
        
        var credPanel = new TableLayout
        {
            Spacing = new Size(4, 4),
            Rows =
            {
                new TableRow(new Label { Text = "Username:" }, usernameBox),
                new TableRow(new Label { Text = "Password:" }, passwordBox)
            }
        };
        
        // Username is watched as well, so the "Logged in as" text stays current if the name
        // changes while signed in.
        _vm.PropertyChanged += (_, e) => {
            if (e.PropertyName == nameof(MainViewModel.IsAuthenticated) || e.PropertyName == nameof(MainViewModel.Username))
            {
                UpdateAuthVisibility();
            }
        };

        var accountGroup = new GroupBox
        {
            Text = "Account",
            Content = new StackLayout
            {
                Padding = 8,
                Spacing = 6,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Items =
                {
                    credPanel,
                    new StackLayout
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 6,
                        Items = { authStatus, loginBtn, logoutBtn }
                    },
                    signupLink
                }
            }
        };
        // PropertyChanged only reports later changes, so this call sets the initial visibility. It
        // must run after every control the local function captures has been assigned.
        UpdateAuthVisibility();

        // -------- Prompt + reference + domain + actions --------
        var promptBox = new TextArea { Wrap = true, Height = 80 };
        promptBox.TextBinding.BindDataContext((MainViewModel m) => m.Prompt, DualBindingMode.TwoWay);

        var refPathBox = new TextBox { PlaceholderText = "(optional reference image path(s), ';'-separated)" };
        refPathBox.TextBinding.BindDataContext((MainViewModel m) => m.ReferenceImagePaths ?? "", DualBindingMode.TwoWay);
        // Blank or whitespace-only text is written to the view model as null, so typing "  "
        // stores null rather than spaces.
        refPathBox.TextChanged += (_, _) =>
            _vm.ReferenceImagePaths = string.IsNullOrWhiteSpace(refPathBox.Text) ? null : refPathBox.Text;
        var browseBtn = new Button { Text = "Browse…" };
        browseBtn.Click += (_, _) =>
        {
            using var dlg = new OpenFileDialog { MultiSelect = true };
            dlg.Filters.Add(new FileFilter("Images", ".png", ".jpg", ".jpeg", ".webp"));
            // Picked files are joined with "; ", so a.png and b.jpg become "a.png; b.jpg", the
            // same ';'-separated form the text box expects.
            if (dlg.ShowDialog(this) == DialogResult.Ok)
                _vm.ReferenceImagePaths = string.Join("; ", dlg.Filenames);
        };

        var domainDrop = new DropDown();
        domainDrop.Items.Add(new ListItem { Text = "General" });
        domainDrop.Items.Add(new ListItem { Text = "Architecture" });
        domainDrop.Items.Add(new ListItem { Text = "Jewelry" });
        // The enum value is cast straight to an index, so the item order here must match the enum
        // order of the SolraNixDomain values.
        domainDrop.SelectedIndex = (int)_vm.Domain;
        domainDrop.ToolTip = "Tailors the AI to a design domain:\n" +
            "• Jewelry — bezels, prongs, shank sizing, gem standards, casting-ready constraints.\n" +
            "• Architecture — building-scale vocabulary and structural massing.\n" +
            "• General — no specialization.\n" +
            "The domain knowledge lives server-side.";
        // This reverses the initial cast: item index 0, 1 or 2 becomes the enum value with that
        // same number.
        domainDrop.SelectedIndexChanged += (_, _) => _vm.Domain = (SolraNixDomain)domainDrop.SelectedIndex;

        // Output mode — geometry vs an editable Grasshopper graph.
        var modeDrop = new DropDown();
        modeDrop.Items.Add(new ListItem { Text = "Geometry (bake into Rhino)" });
        modeDrop.Items.Add(new ListItem { Text = "Editable Grasshopper graph" });
        // The initial selection casts the enum to an index. The handler below maps explicitly
        // instead: index 1 gives Graph, and every other index, including -1, gives Geometry.
        modeDrop.SelectedIndex = (int)_vm.OutputMode;
        modeDrop.ToolTip = "Geometry: runs the result and bakes objects into your Rhino document.\n" +
            "Editable Grasshopper graph: opens Grasshopper with a wired, tweakable definition.";
        modeDrop.SelectedIndexChanged += (_, _) =>
            _vm.OutputMode = modeDrop.SelectedIndex == 1 ? SolraNixOutputMode.Graph : SolraNixOutputMode.Geometry;

        // Model selector, fed from the view model's model catalog.
        var modelDrop = new DropDown();
        var modelDescLabel = new Label { TextColor = Colors.Gray, Wrap = WrapMode.Word };
        // The selection handler and RebuildModelDropdown share this flag. While it is set,
        // selection changes caused by clearing and refilling items are not written to
        // SelectedModel.
        bool suppressModelEvent = false;
        modelDrop.SelectedIndexChanged += (_, _) =>
        {
            if (suppressModelEvent) return;
            var idx = modelDrop.SelectedIndex;
            // Dropdown items line up with AvailableModels because the rebuild adds one item per
            // model in list order. Index -1 or an out-of-range index is ignored, but the
            // description is still refreshed.
            if (idx >= 0 && idx < _vm.AvailableModels.Count)
                _vm.SelectedModel = _vm.AvailableModels[idx];
            UpdateModelDescription();
        };
        // The first fill uses whatever the view model holds now. ModelsRefreshed is subscribed
        // before loading starts so a fast completion is not missed, and AsyncInvoke moves the
        // rebuild onto the UI thread.
        RebuildModelDropdown();
        _vm.ModelsRefreshed += () => Eto.Forms.Application.Instance.AsyncInvoke(RebuildModelDropdown);
        // Loading starts without being awaited, and the panel reacts to its result only through
        // ModelsRefreshed.
        _vm.LoadModelsAsync();

        var runBtn = new Button { Text = "Run" };
        runBtn.Click += (_, _) => SafeRun(() => _vm.RunPromptAsync());
        var cancelBtn = new Button { Text = "Cancel" };
        // Cancel is a direct call. When the running job ends with OperationCanceledException,
        // RunGuardedAsync's first catch absorbs it.
        cancelBtn.Click += (_, _) => _vm.CancelJob();

        // Auto-refine toggle — when off, the run stops after the first result and the user
        // steers via Apply feedback rather than auto-running up to 2 more
        // passes (which risks overwriting a result they already like).
        var autoRefineChk = new CheckBox
        {
            Text = "Auto-refine after the first result",
            Checked = _vm.AutoRefine,
            ToolTip = "Off: keep the first result and refine only via Apply feedback. On: automatically run up to 2 more passes, which may change a result you already like."
        };
        // Eto's Checked is a nullable bool to allow a third state, and null is treated as off.
        autoRefineChk.CheckedChanged += (_, _) => _vm.AutoRefine = autoRefineChk.Checked ?? false;

        // Keep Run/Cancel in step with the running and signed-in state.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.IsRunning) || e.PropertyName == nameof(MainViewModel.IsAuthenticated))
            {
                // Only IsRunning and IsAuthenticated notifications refresh the Run/Cancel enabled
                // state. The two lines after this handler set the starting state.
                runBtn.Enabled = _vm.CanRun;
                cancelBtn.Enabled = _vm.IsRunning;
            }
        };
        runBtn.Enabled = _vm.CanRun;
        cancelBtn.Enabled = _vm.IsRunning;
        
        // The label is kept in sync by the handler below rather than by a binding.
        var statusLabel = new Label { Text = _vm.StatusText, Wrap = WrapMode.Word };
        _vm.PropertyChanged += (_, e) => {
            if (e.PropertyName == nameof(MainViewModel.StatusText))
            {
                statusLabel.Text = _vm.StatusText;
            }
        };

        // -------- Review/edit section (visible only when run pauses at the review point) --------
        var feedbackBox = new TextArea { Wrap = true, Height = 60, ToolTip = "What to change?" };
        // Feedback binds two-way, so ApplyFeedbackAsync reads whatever the user typed from
        // UserFeedback.
        feedbackBox.TextBinding.BindDataContext((MainViewModel m) => m.UserFeedback, DualBindingMode.TwoWay);
        var applyFeedbackBtn = new Button { Text = "Apply feedback" };
        applyFeedbackBtn.Click += (_, _) => SafeRun(() => _vm.ApplyFeedbackAsync());

        var reviewSection = new GroupBox
        {
            Text = "Review / edit",
            Visible = false,
            Content = new StackLayout
            {
                Padding = 8,
                Spacing = 4,
                Items = { feedbackBox, applyFeedbackBtn }
            }
        };
        // The review section starts hidden, and this handler is the only thing that changes its
        // visibility.
        _vm.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.AwaitingUserReview))
                reviewSection.Visible = _vm.AwaitingUserReview;
        };

        // -------- Assemble --------
        var body = new StackLayout
        {
            Padding = 8,
            Spacing = 8,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Items =
            {
                accountGroup,
                new Label { Text = $"Loaded version: {typeof(SolraNixPanel).Assembly.GetName().Version?.ToString(3)}",
                            TextColor = Colors.Gray },
                new Label { Text = "Prompt:" },
                promptBox,
                new Label { Text = "Reference image(s) (optional):" },
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Items = { new StackLayoutItem(refPathBox, expand: true), browseBtn }
                },
                new Label { Text = "Domain:" }, domainDrop,
                new Label { Text = "Output:" }, modeDrop,
                new Label { Text = "Model:" }, modelDrop, modelDescLabel,
                new StackLayout
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 4,
                    Items = { runBtn, cancelBtn }
                },
                autoRefineChk,
                statusLabel,
                reviewSection
            }
        };

        // Scrollable keeps the whole stack reachable when the docked panel is shorter than its
        // content.
        Content = new Scrollable { Content = body };
        // DataContext is assigned last, after every BindDataContext call, so all bindings read
        // their initial values from the view model at this point.
        DataContext = _vm;

        void UpdateAuthVisibility()
        {
            var authed = _vm.IsAuthenticated;
            credPanel.Visible = !authed;
            signupLink.Visible = !authed;
            loginBtn.Visible = !authed;
            logoutBtn.Visible = authed;
            // Username is read each time this runs, so the label reflects the current name.
            authStatus.Text = authed ? "Logged in as " + _vm.Username : "(not logged in)";
        }

        void UpdateModelDescription()
        {
            // If no model is selected, the description is empty, which clears both the tooltip and
            // the label.
            var desc = _vm.SelectedModel?.Description ?? "";
            modelDrop.ToolTip = desc;
            modelDescLabel.Text = desc;
        }

        void RebuildModelDropdown()
        {
            suppressModelEvent = true;
            modelDrop.Items.Clear();
            var models = _vm.AvailableModels;
            foreach (var model in models)
                modelDrop.Items.Add(new ListItem { Text = model.DisplayName });
            // The previous selection is restored by Id. With models [A, B, C] and B selected, the
            // index becomes 1; if no Id matches, it falls back to 0.
            var selectedId = _vm.SelectedModel?.Id;
            var selectedIdx = 0;
            for (int i = 0; i < models.Count; i++)
            {
                if (models[i].Id == selectedId)
                {
                    selectedIdx = i;
                    break;
                }
            }
            // An empty list gives -1. Because the flag is still set, this selection is not written
            // back to SelectedModel.
            modelDrop.SelectedIndex = models.Count > 0 ? selectedIdx : -1;
            suppressModelEvent = false;
            // This runs after the flag is cleared, and it reads SelectedModel from the view model
            // rather than from the dropdown.
            UpdateModelDescription();
        }
    }
}
