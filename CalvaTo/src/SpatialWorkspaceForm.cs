using System.Drawing;
using System.Windows.Forms;
using DropFlip.Domain;
using DropFlip.Services;
using CalvaTo.Live;
using CalvaTo.Spatial;
using NAudio.CoreAudioApi;

namespace CalvaTo;

/// <summary>
/// The Spatial workspace. Home selects the car: a folder dropped on Home or on the map (or chosen
/// with CHOOSE CAR) is scanned once, in process, and the inventory moves into Spatial authoring.
/// Preview places the Movable Spatial sounds on the car map, auditions them alone or as a group on
/// the Spatial outputs, and edits each event's EQ. Dev Mode opens DropFlip's editor on the same
/// loaded inventory, and DRIVE LIVE hands the car to Assetto. Edits are kept per car in the
/// session store and restored by GUID on every rescan.
/// </summary>
internal sealed class SpatialWorkspaceForm : Form
{
    static readonly Color Back = Color.FromArgb(10,14,11), Panel=Color.FromArgb(17,23,19), Line=Color.FromArgb(50,62,54), TextMain=Color.FromArgb(238,243,239), TextMuted=Color.FromArgb(146,160,150), StateGo=Color.FromArgb(61,190,107);
    internal const string AuditionPrompt = "All Movable Spatial sounds";
    internal const string LiveText = "DRIVE LIVE";
    private static readonly Color[] StemColors = [Color.FromArgb(237,96,86), Color.FromArgb(237,146,48), Color.FromArgb(88,178,228), Color.FromArgb(94,214,186), Color.FromArgb(196,140,232), Color.FromArgb(230,220,90)];
    private readonly Color accent;
    private readonly Action stopRouting;
    private readonly MMDevice?[] devices;
    private readonly SpatialRoute[] routes;
    private readonly string? importedProfilePath;
    private readonly string stateDirectory;
    private readonly Func<SpatialControlSnapshot>? controls;
    private readonly Action<bool>? setIntegratedNative;
    private readonly Scanner scanner = new();
    private readonly DropFlip.Services.Session session = new();
    private readonly CarProfileLibrary library;
    private readonly System.Windows.Forms.Timer tick = new() { Interval = 20 };
    private readonly Panel toolbar = new(), home = new(), preview = new(), mapHost = new(), parameters = new();
    private readonly Label title, dropLabel, carLabel, status;
    private readonly ListBox inventory = new();
    private readonly ComboBox auditionBox = new() { DropDownStyle = ComboBoxStyle.DropDownList };
    private readonly Button homeButton, previewButton, saveButton, devButton, liveButton, chooseButton, auditionButton, eqButton, resetButton;
    private readonly List<SpatialStem> stems = [];
    private readonly Dictionary<string, float> parameterValues = [];
    private CarMapControl? map;
    private FmodAuditionPlayer? player;
    private GroupAuditionPlayer? group;
    private SoundEvent? auditioned;
    private SpatialControlSnapshot lastControls;
    private SpatialControlOwner? runtime;
    private bool scanning;

    internal string Stage { get; private set; } = "Spatial car selection";
    internal string PresentationPage { get; private set; } = "Home";
    internal CarProfile? LoadedProfile => session.Profile;
    internal int IngestionCount { get; private set; }
    internal bool DropSurfaceConnected { get; private set; }
    internal bool RuntimeRequested { get; private set; }

    public SpatialWorkspaceForm(Color accent, Action stopRouting, MMDevice? front = null, MMDevice? left = null, MMDevice? right = null, MMDevice? under = null,
        string? importedProfilePath = null, string? carSessionDirectory = null, Func<SpatialControlSnapshot>? controls = null,
        SpatialRoute[]? routes = null, MMDevice?[]? routeDevices = null, Action<bool>? setIntegratedNative = null)
    {
        this.accent = accent; this.stopRouting = stopRouting; this.importedProfilePath = importedProfilePath; this.controls = controls; this.setIntegratedNative = setIntegratedNative;
        // Routes from Core's Location rows win; without them the four legacy outputs are used.
        this.routes = routes ?? SpatialRoutes.Legacy(front?.ID ?? "", left?.ID ?? "", right?.ID ?? "", under?.ID ?? "");
        devices = routes is null ? [front, left, right, under] : routeDevices ?? new MMDevice?[routes.Length];
        stateDirectory = Path.GetFullPath(carSessionDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalvaTo", "SpatialSessions"));
        library = new CarProfileLibrary(Path.Combine(stateDirectory, "Working"), Path.Combine(stateDirectory, "Profiles"));

        Text="CalvaTo Spatial"; AutoScaleMode=AutoScaleMode.None; StartPosition=FormStartPosition.CenterScreen; BackColor=Back; ForeColor=TextMain;
        MinimumSize=new Size(960,640); ClientSize=new Size(1280,820);
        title=Label("SPATIAL",26,FontStyle.Bold,accent);
        homeButton=Button("HOME",Panel,TextMain); previewButton=Button("PREVIEW",Panel,TextMain); saveButton=Button("SAVE",Panel,TextMain); devButton=Button("DEV MODE",Panel,TextMain);
        liveButton=Button(LiveText,StateGo,Color.Black);
        toolbar.BackColor=Panel; toolbar.Controls.AddRange(new Control[]{title,homeButton,previewButton,saveButton,devButton,liveButton});
        dropLabel=Label("DROP AN ASSETTO CAR FOLDER HERE\n\nor choose it below. Spatial scans the FMOD banks in place; the car folder is never changed.",18,FontStyle.Bold,TextMuted);
        dropLabel.TextAlign=ContentAlignment.MiddleCenter; dropLabel.BorderStyle=BorderStyle.FixedSingle; dropLabel.BackColor=Panel;
        chooseButton=Button("CHOOSE CAR",accent,Color.Black);
        carLabel=Label("No car loaded",16,FontStyle.Bold,TextMain);
        inventory.BackColor=Panel; inventory.ForeColor=TextMain; inventory.BorderStyle=BorderStyle.None; inventory.Font=UiFont(13,FontStyle.Regular); inventory.IntegralHeight=false;
        home.Controls.AddRange(new Control[]{dropLabel,chooseButton,carLabel,inventory});
        auditionBox.BackColor=Panel; auditionBox.ForeColor=TextMain; auditionBox.Font=UiFont(13,FontStyle.Regular); auditionBox.FlatStyle=FlatStyle.Flat;
        auditionButton=Button("AUDITION",accent,Color.Black); eqButton=Button("EQ",Panel,TextMain); resetButton=Button("RESET POSITION",Panel,TextMain);
        parameters.BackColor=Back; parameters.AutoScroll=true;
        mapHost.BackColor=Back;
        preview.Controls.AddRange(new Control[]{mapHost,auditionBox,auditionButton,eqButton,resetButton,parameters});
        status=Label("Drop a car folder on Home to begin.",13,FontStyle.Regular,TextMuted);
        Controls.AddRange(new Control[]{toolbar,home,preview,status});
        preview.Visible=false;

        // Both the Home surface and the map accept a dropped car folder.
        foreach (var surface in new Control[]{home,dropLabel,mapHost}) { surface.AllowDrop=true; surface.DragEnter+=OnDragEnter; surface.DragDrop+=OnDragDrop; }
        DropSurfaceConnected=true;
        homeButton.Click+=(_,_)=>ShowPage("Home");
        previewButton.Click+=(_,_)=>{if(LoadedProfile!=null)ShowPage("Preview");};
        saveButton.Click+=(_,_)=>Try(SaveNamed);
        devButton.Click+=(_,_)=>Try(OpenDev);
        liveButton.Click+=(_,_)=>Try(StartLive);
        chooseButton.Click+=async(_,_)=>{using var dialog=new FolderBrowserDialog{Description="Choose the Assetto Corsa car folder"};if(dialog.ShowDialog(this)==DialogResult.OK)await TryAsync(()=>Ingest(dialog.SelectedPath));};
        auditionButton.Click+=(_,_)=>Try(ToggleAudition);
        eqButton.Click+=(_,_)=>Try(OpenEq);
        resetButton.Click+=(_,_)=>map?.ResetSelectedStem();
        auditionBox.SelectedIndexChanged+=(_,_)=>ShowScope();
        tick.Tick+=(_,_)=>Pump();
        Resize+=(_,_)=>LayoutWorkspace();
        Shown+=async(_,_)=>{if(importedProfilePath!=null)await TryAsync(()=>LoadImported(importedProfilePath));};
        FormClosing+=(_,_)=>{StopAudition();EndLive();try{SaveWorking();}catch(Exception ex){Log.Write("spatial.working.save.failed",ex.ToString());}};
        FormClosed+=(_,_)=>tick.Dispose();
        LayoutWorkspace();
    }

    /// <summary>
    /// Places every control from the client size, so all actions stay on screen down to the
    /// minimum size.
    /// </summary>
    private void LayoutWorkspace()
    {
        int w=ClientSize.Width, h=ClientSize.Height;
        toolbar.SetBounds(0,0,w,64); title.SetBounds(20,12,220,40);
        int x=w-16;
        foreach (var b in new[]{liveButton,devButton,saveButton,previewButton,homeButton}) { int bw=b==liveButton?150:120; x-=bw; b.SetBounds(x,12,bw,40); x-=8; }
        status.SetBounds(20,h-34,w-40,28);
        foreach (var page in new[]{home,preview}) page.SetBounds(0,72,w,Math.Max(100,h-72-40));
        int ph=home.Height, left=(int)(w*.58);
        dropLabel.SetBounds(20,0,left-40,ph-64); chooseButton.SetBounds(20,ph-52,180,44); carLabel.SetBounds(212,ph-50,left-232,40);
        inventory.SetBounds(left,0,w-left-20,ph);
        mapHost.SetBounds(20,0,left-40,ph); map?.SetBounds(0,0,mapHost.Width,mapHost.Height);
        int cw=w-left-20;
        auditionBox.SetBounds(left,0,cw,32); auditionButton.SetBounds(left,44,(cw-16)/3,44); eqButton.SetBounds(left+(cw-16)/3+8,44,(cw-16)/3,44); resetButton.SetBounds(left+2*((cw-16)/3+8),44,(cw-16)/3,44);
        parameters.SetBounds(left,100,cw,Math.Max(40,ph-100));
        foreach (Control slider in parameters.Controls) slider.Width=Math.Max(100,cw-24);
    }

    private void ShowPage(string page)
    {
        PresentationPage=page; home.Visible=page=="Home"; preview.Visible=page=="Preview";
        homeButton.BackColor=page=="Home"?Line:Panel; previewButton.BackColor=page=="Preview"?Line:Panel;
    }

    private void OnDragEnter(object? sender, DragEventArgs e) =>
        e.Effect = DroppedFolder(e.Data) != null && !scanning ? DragDropEffects.Copy : DragDropEffects.None;
    private async void OnDragDrop(object? sender, DragEventArgs e) => await TryAsync(() => Drop(e));
    private Task Drop(DragEventArgs e) => DroppedFolder(e.Data) is { } folder ? Ingest(folder) : Task.CompletedTask;
    private static string? DroppedFolder(IDataObject? data) =>
        data?.GetData(DataFormats.FileDrop) is string[] { Length: 1 } paths && Directory.Exists(paths[0]) ? paths[0] : null;

    /// <summary>
    /// Drops the folder on the visible Home surface the way a drag from Explorer does: the drag
    /// must be accepted as a copy, and the drop then scans it.
    /// </summary>
    internal async Task VerifyDropSurface(string source)
    {
        var data = new DataObject(DataFormats.FileDrop, new[] { Path.GetFullPath(source) });
        var enter = new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.None);
        OnDragEnter(dropLabel, enter);
        if (!dropLabel.AllowDrop || enter.Effect != DragDropEffects.Copy) throw new InvalidOperationException("The Home surface refused the car folder.");
        await Drop(new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy));
    }

    /// <summary>
    /// One in-process scan. A rescan of the loaded car first saves its working copy, and the
    /// previous edits then carry over by GUID; a car seen in an earlier session resumes from its
    /// saved profile.
    /// </summary>
    internal async Task Ingest(string source)
    {
        if (scanning) return;
        scanning = true; StopAudition();
        try
        {
            status.Text = "Scanning " + Path.GetFileName(Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar)) + "…";
            var progress = new Progress<string>(text => status.Text = text);
            var fresh = await scanner.ScanAsync(source, progress, CancellationToken.None);
            IngestionCount++;
            var old = session.Profile;
            if (old != null) SaveWorking();
            if ((old == null || !SameCar(old.Source, fresh.Source)) && library.ResumePath(fresh.Source) is { } resume) session.LoadProfile(resume);
            session.ApplyScan(fresh);
            SaveWorking();
            Stage = "Spatial authoring";
            ShowInventory();
            status.Text = $"{fresh.Name}: {fresh.Events.Count} FMOD events, {Movables().Count()} Movable Spatial. Source files unchanged.";
        }
        finally { scanning = false; }
    }

    private static bool SameCar(string a, string b) => string.Equals(Path.GetFullPath(a).TrimEnd(Path.DirectorySeparatorChar), Path.GetFullPath(b).TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A saved DropFlip profile loads as it is. A Spatial handoff is validated and its car,
    /// found from the handoff's bank, is scanned.
    /// </summary>
    private async Task LoadImported(string path)
    {
        try { session.Set(Profiles.Load(path)); Stage = "Spatial authoring"; ShowInventory(); return; }
        catch (Exception ex) when (ex is InvalidDataException or System.Text.Json.JsonException) { }
        var handoff = SpatialV5Profiles.LoadFromPath(path);
        var sfx = Path.GetDirectoryName(handoff.BankPath)!;
        await Ingest(Path.GetFileName(sfx).Equals("sfx", StringComparison.OrdinalIgnoreCase) ? Path.GetDirectoryName(sfx)! : sfx);
    }

    private IEnumerable<SoundEvent> Movables() => LoadedProfile?.Events.Where(e => e.Resolved && e.Role == SoundRole.MovableSpatial) ?? [];

    private void ShowInventory()
    {
        var profile = LoadedProfile!;
        carLabel.Text = profile.Name + " • " + SpatialBridge.CarId(profile.Source);
        inventory.Items.Clear();
        foreach (var e in profile.Events) inventory.Items.Add($"{e.Name}   {e.Role}{(e.Resolved ? "" : "   (unresolved)")}");
        auditionBox.Items.Clear(); auditionBox.Items.Add(AuditionPrompt);
        foreach (var e in profile.Events.Where(e => e.Resolved)) auditionBox.Items.Add(e.Name);
        auditionBox.SelectedIndex = 0;
        RefreshMap();
        ShowPage("Preview");
    }

    /// <summary>
    /// Rebuilds the map from the events. The map's plane is -1..1 with the front at the top, so
    /// a stem is X/10, -Y/10, Z/(Z &lt; 0 ? 3 : 5), the handoff conversion.
    /// </summary>
    private void RefreshMap()
    {
        stems.Clear();
        int i = 0;
        foreach (var e in Scope())
        {
            float sx = (float)(e.X / 10), sy = (float)(-e.Y / 10), sz = (float)(e.Z / (e.Z < 0 ? 3 : 5));
            stems.Add(new SpatialStem { Name = e.Name.Replace('_', ' '), EventName = e.Id.ToString("D"), Role = e.Role.ToString(), Color = StemColors[i++ % StemColors.Length],
                DefaultX = sx, DefaultY = sy, DefaultZ = sz, X = sx, Y = sy, Z = sz, Level = Math.Clamp((int)Math.Round(Math.Pow(10, e.LevelDb / 20) * 100), 0, 100), VerticalSend = 100 });
        }
        map?.Dispose(); map = null;
        if (stems.Count > 0)
        {
            map = new CarMapControl(accent, stems, groupLabels: stems.Count > 1);
            map.AllowDrop = true; map.DragEnter += OnDragEnter; map.DragDrop += OnDragDrop;
            map.StemMoved += OnStemMoved;
            map.SelectionChanged += stem => { if (Sound(stem) is { } e && auditionBox.SelectedIndex > 0) auditionBox.SelectedItem = e.Name; };
            mapHost.Controls.Add(map);
        }
        LayoutWorkspace();
    }

    /// <summary>The prompt shows the whole Movable group; a chosen sound shows only itself.</summary>
    private IEnumerable<SoundEvent> Scope() => SelectedSound() is { } one ? [one] : Movables();
    private SoundEvent? SelectedSound() => auditionBox.SelectedIndex <= 0 ? null : LoadedProfile?.Events.FirstOrDefault(e => e.Resolved && e.Name == (string)auditionBox.SelectedItem!);
    private SoundEvent? Sound(SpatialStem stem) => LoadedProfile?.Events.FirstOrDefault(e => e.Id.ToString("D") == stem.EventName);

    private void ShowScope()
    {
        if (LoadedProfile == null) return;
        RefreshMap();
        parameters.Controls.Clear(); parameterValues.Clear();
        var sound = SelectedSound();
        int y = 0;
        foreach (var p in sound?.Parameters.Where(p => p.Type == "GAME_CONTROLLED") ?? [])
        {
            parameterValues[p.Name] = p.Default;
            var name = Label(p.Name, 12, FontStyle.Bold, TextMuted); name.SetBounds(0, y, 200, 20);
            var slider = new AuthoredParameterSlider(p.Minimum, p.Maximum, p.Default) { Name = p.Name, BackColor = Back, ForeColor = TextMain, Font = UiFont(11, FontStyle.Regular) };
            slider.SetBounds(0, y + 20, Math.Max(100, parameters.Width - 24), 65);
            slider.ValueChanged += value => { parameterValues[p.Name] = value; if (auditioned == sound) player?.Parameter(p.Name, value); };
            parameters.Controls.AddRange(new Control[] { name, slider });
            y += 92;
        }
    }

    private void OnStemMoved(SpatialStem stem)
    {
        if (Sound(stem) is not { } e) return;
        session.Edit(e, stem.X * 10, -stem.Y * 10, stem.Z * (stem.Z < 0 ? 3 : 5), e.LevelDb);
        player?.Configure(e); group?.Configure(e);
    }

    private Dictionary<string, float> Inputs(SoundEvent sound) => sound.Parameters.Where(p => p.Type == "GAME_CONTROLLED")
        .ToDictionary(p => p.Name, p => sound == SelectedSound() && parameterValues.TryGetValue(p.Name, out var v) ? v : p.Default);

    private SpatialControlSnapshot Calibration() => controls?.Invoke() ?? new SpatialControlSnapshot(100, 100, 0, 100, 0, 0, 0);

    /// <summary>
    /// The prompt auditions the whole Movable group; a chosen sound plays alone. Core's routing
    /// is stopped first, because the audition opens the same outputs.
    /// </summary>
    private void ToggleAudition()
    {
        if (player != null || group != null) { StopAudition(); return; }
        var profile = LoadedProfile ?? throw new InvalidOperationException("Load a car first.");
        EndLive();
        if (devices.Any(d => d != null)) stopRouting();
        lastControls = Calibration();
        if (SelectedSound() is { } sound)
        {
            player = new FmodAuditionPlayer(routes, devices);
            try { player.Play(profile, sound, Inputs(sound), lastControls); auditioned = sound; }
            catch { player.Dispose(); player = null; throw; }
            status.Text = "Auditioning " + sound.Name + (devices.Any(d => d != null) ? " on the Spatial outputs" : " offline (no outputs selected)");
        }
        else
        {
            group = new GroupAuditionPlayer(routes, devices);
            try { group.Play(profile, Inputs, lastControls); }
            catch { group.Dispose(); group = null; throw; }
            status.Text = $"Auditioning {group.Started} Movable Spatial sounds" + (group.Failures.Count > 0 ? "; " + string.Join("; ", group.Failures) : "");
        }
        auditionButton.Text = "STOP"; tick.Start();
    }

    private void StopAudition()
    {
        player?.Dispose(); player = null; group?.Dispose(); group = null; auditioned = null;
        auditionButton.Text = "AUDITION";
        if (!RuntimeRequested) tick.Stop();
    }

    /// <summary>
    /// Drives the audition and follows Core's live calibration; a live session ends when Core
    /// closes.
    /// </summary>
    private void Pump()
    {
        if (player != null && auditioned != null)
        {
            player.Update();
            var now = Calibration();
            if (now != lastControls) { lastControls = now; player.SetCalibration(now, auditioned); }
            if (!player.IsPlaying) StopAudition();
        }
        group?.Update();
        if (runtime?.CoreClosed == true) StopForWiredStereo();
    }

    private void OpenEq()
    {
        var sound = SelectedSound() ?? (map?.SelectedStem is { } stem ? Sound(stem) : null) ?? throw new InvalidOperationException("Choose a sound for its EQ.");
        var eq = new SpatialV5Stem { EventName = sound.Id.ToString("D"), EqEnabled = sound.EqEnabled, EqPreampDb = sound.EqPreampDb, EqBandsDb = (float[])sound.EqBandsDb.Clone() };
        using var form = new SpatialEqForm(sound.Name.Replace('_', ' '), accent, eq, () =>
        {
            sound.EqEnabled = eq.EqEnabled; sound.EqPreampDb = eq.EqPreampDb; sound.EqBandsDb = (float[])eq.EqBandsDb.Clone();
            player?.Configure(sound); group?.Configure(sound);
            session.Notify(); SaveWorking();
        });
        form.ShowDialog(this);
    }

    /// <summary>
    /// Opens DropFlip's editor on the loaded inventory and waits until it closes. Dev Mode works on
    /// the same profile object, so nothing is scanned again.
    /// </summary>
    internal void OpenDev()
    {
        var profile = LoadedProfile ?? throw new InvalidOperationException("Load a car first.");
        StopAudition();
        using (var dev = new DropFlip.UI.MainForm(profile, false)) dev.ShowDialog(this);
        ShowInventory();
    }

    /// <summary>
    /// Saves a named copy into this car's profile folder; the latest named save becomes the car's
    /// default.
    /// </summary>
    private void SaveNamed()
    {
        var profile = LoadedProfile ?? throw new InvalidOperationException("Load a car first.");
        Directory.CreateDirectory(library.Folder(profile.Source));
        using var dialog = new SaveFileDialog { Filter = "Spatial profile (*.json)|*.json", InitialDirectory = library.Folder(profile.Source), FileName = SpatialBridge.CarId(profile.Source) + ".json" };
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        library.SaveNamed(profile, dialog.FileName);
        status.Text = "Saved " + Path.GetFileName(dialog.FileName) + " as this car's default.";
    }

    private void SaveWorking() { if (LoadedProfile is { } profile) Profiles.Save(profile, library.WorkingPath(profile.Source)); }

    /// <summary>
    /// Live: after the instructions, Spatial takes the outputs (Core sees the control channel
    /// owned), asks Core for the integrated native path, writes the car's handoff and opens
    /// Content Manager on the car.
    /// </summary>
    private void StartLive()
    {
        var profile = LoadedProfile ?? throw new InvalidOperationException("Load a car first.");
        using (var instructions = new LiveAudioInstructionForm(accent, profile.Name))
            if (instructions.ShowDialog(this) != DialogResult.OK) return;
        StopAudition(); stopRouting();
        SaveWorking();
        var handoff = SpatialBridge.Prepare(profile, Path.Combine(stateDirectory, "Handoff"));
        runtime ??= new SpatialControlChannel().Acquire(Calibration());
        RuntimeRequested = true; setIntegratedNative?.Invoke(true); tick.Start();
        liveButton.Text = "LIVE";
        status.Text = CarLaunch.Open(profile.Source, stateDirectory) + " Handoff: " + handoff.SpatialProfilePath;
    }

    private void EndLive()
    {
        if (!RuntimeRequested && runtime == null) return;
        RuntimeRequested = false; runtime?.Dispose(); runtime = null; liveButton.Text = LiveText;
        setIntegratedNative?.Invoke(false);
    }

    /// <summary>Core takes the outputs back for wired stereo.</summary>
    internal void StopForWiredStereo() { StopAudition(); EndLive(); tick.Stop(); status.Text = "Wired stereo took the outputs; Spatial stopped."; }

    internal void CapturePresentation(string directory)
    {
        Directory.CreateDirectory(directory);
        PerformLayout();
        using var bmp = new Bitmap(Width, Height);
        this.DrawToBitmapWithChildren(bmp, new Rectangle(Point.Empty, bmp.Size));
        bmp.Save(Path.Combine(directory, PresentationPage.ToLowerInvariant() + ".png"));
    }

    /// <summary>
    /// Home and Preview at five window sizes: every action stays inside the window, navigation
    /// keeps the same inventory, and it ends on Home.
    /// </summary>
    internal void VerifyPresentationControls()
    {
        var profile = LoadedProfile ?? throw new InvalidOperationException("No loaded car.");
        var events = profile.Events.ToArray();
        var size = Size;
        foreach (var s in new[] { MinimumSize, new Size(1280, 800), new Size(1440, 960), new Size(1920, 1080), new Size(2880, 1800) })
        {
            Size = s; PerformLayout();
            foreach (var page in new[] { "Preview", "Home" })
            {
                ShowPage(page);
                var visible = page == "Home" ? new Control[] { chooseButton, inventory, dropLabel } : new Control[] { auditionBox, auditionButton, eqButton, mapHost };
                foreach (var c in visible.Concat([homeButton, previewButton, saveButton, devButton, liveButton]))
                    if (!OnScreen(c)) throw new InvalidOperationException($"{c.Text} {c.GetType().Name} leaves the {page} page at {ClientSize.Width}x{ClientSize.Height}.");
                if (!LoadedProfile!.Events.SequenceEqual(events) || inventory.Items.Count != events.Length)
                    throw new InvalidOperationException(page + " navigation changed the inventory.");
            }
        }
        Size = size; PerformLayout();
    }

    private bool OnScreen(Control control)
    {
        var bounds = control.Bounds;
        for (var parent = control.Parent; parent != null && parent != this; parent = parent.Parent)
        {
            if (!new Rectangle(Point.Empty, parent.ClientSize).Contains(bounds)) return false;
            bounds.Offset(parent.Left, parent.Top);
        }
        return control.Width > 0 && control.Height > 0 && ClientRectangle.Contains(bounds);
    }

    /// <summary>
    /// Every Movable Spatial sound is on the map; moving one marker edits only its own GUID; the
    /// launch button is the green DRIVE LIVE.
    /// </summary>
    internal void VerifyMovableMap()
    {
        auditionBox.SelectedIndex = 0;
        ShowPage("Preview");
        var movable = Movables().Select(e => e.Id.ToString("D")).ToHashSet();
        if (map == null || !map.Stems.Select(s => s.EventName).ToHashSet().SetEquals(movable))
            throw new InvalidOperationException("The map does not hold exactly the Movable Spatial sounds.");
        var before = LoadedProfile!.Events.ToDictionary(e => e.Id, e => (e.X, e.Y, e.Z));
        var stem = map.Stems[0];
        map.SelectEvent(stem.EventName);
        bool selected = ReferenceEquals(map.SelectedStem, stem);
        stem.X = Math.Clamp(stem.X + .1f, -1, 1) == stem.X ? stem.X - .1f : stem.X + .1f;
        OnStemMoved(stem);
        var target = Sound(stem)!;
        bool onlyTarget = LoadedProfile.Events.All(e => (e.Id == target.Id) != (before[e.Id] == (e.X, e.Y, e.Z)));
        (target.X, target.Y, target.Z) = before[target.Id];
        RefreshMap();
        if (!selected || !onlyTarget)
            throw new InvalidOperationException("Dragging did not select and edit only its own GUID.");
        if (liveButton.BackColor != StateGo || liveButton.Text != LiveText)
            throw new InvalidOperationException("The launch button is not the green " + LiveText + ".");
    }

    /// <summary>
    /// A starting profile restores the car, positions and levels into the workspace without
    /// changing the file; the default view is the group map, a chosen sound gets its own scope,
    /// and its sliders reach the authored endpoints.
    /// </summary>
    internal void VerifySimplifiedPreview(string path)
    {
        var original = File.ReadAllBytes(path);
        StopAudition();
        var starting = Profiles.Load(path);
        session.Set(starting);
        ShowInventory();
        if (!carLabel.Text.StartsWith(starting.Name, StringComparison.Ordinal)) throw new InvalidOperationException("The starting profile's car was not restored.");
        var movable = Movables().ToArray();
        if (map == null || map.Stems.Count != movable.Length ||
            movable.Any(e => map.Stems.FirstOrDefault(s => s.EventName == e.Id.ToString("D")) is not { } s ||
                Math.Abs(s.X - e.X / 10) > 1e-4 || Math.Abs(s.Y + e.Y / 10) > 1e-4 || Math.Abs(s.Z - e.Z / (e.Z < 0 ? 3 : 5)) > 1e-4 ||
                s.Level != Math.Clamp((int)Math.Round(Math.Pow(10, e.LevelDb / 20) * 100), 0, 100)))
            throw new InvalidOperationException("Positions and levels were not restored on the group map.");
        var individual = movable.FirstOrDefault(e => e.Parameters.Any(p => p.Type == "GAME_CONTROLLED")) ?? throw new InvalidOperationException("No Movable sound has a game-controlled parameter.");
        auditionBox.SelectedItem = individual.Name;
        if (map.Stems.Count != 1 || map.Stems[0].EventName != individual.Id.ToString("D")) throw new InvalidOperationException("The individual scope does not show only " + individual.Name + ".");
        foreach (var slider in parameters.Controls.OfType<AuthoredParameterSlider>())
        {
            var p = individual.Parameters.Single(x => x.Name == slider.Name);
            slider.Value = float.MaxValue; float top = slider.Value;
            slider.Value = float.MinValue; float bottom = slider.Value;
            slider.Value = p.Default;
            if (top != p.Maximum || bottom != p.Minimum) throw new InvalidOperationException(p.Name + " slider does not reach its authored endpoints.");
        }
        auditionBox.SelectedIndex = 0;
        if (!File.ReadAllBytes(path).SequenceEqual(original)) throw new InvalidOperationException("The starting profile file was changed.");
    }

    /// <summary>
    /// The accent AUDITION button and the group prompt first, then one option per resolved event,
    /// each selecting its own sound.
    /// </summary>
    internal void VerifyAuditionSelector()
    {
        var resolved = LoadedProfile!.Events.Where(e => e.Resolved).ToArray();
        if (auditionButton.BackColor != accent || (string)auditionBox.Items[0] != AuditionPrompt || auditionBox.Items.Count != resolved.Length + 1)
            throw new InvalidOperationException("The audition selector lost its prompt, accent or an event option.");
        for (int i = 0; i < resolved.Length; i++)
        {
            auditionBox.SelectedIndex = i + 1;
            if (SelectedSound()?.Id != resolved[i].Id) throw new InvalidOperationException("Option " + resolved[i].Name + " selects another audition.");
        }
        auditionBox.SelectedIndex = 0;
        if (SelectedSound() != null) throw new InvalidOperationException("The prompt does not select the group audition.");
    }

    private void Try(Action action) { try { action(); } catch (Exception ex) { status.Text = ex.Message; } }
    private async Task TryAsync(Func<Task> action) { try { await action(); } catch (Exception ex) { status.Text = ex.Message; } }
    static Button Button(string text,Color back,Color fore){var b=new Button{Text=text,BackColor=back,ForeColor=fore,FlatStyle=FlatStyle.Flat,Font=UiFont(13,FontStyle.Bold)};b.FlatAppearance.BorderColor=back;return b;}
    static Label Label(string text,float size,FontStyle style,Color color)=>new(){Text=text,ForeColor=color,BackColor=Back,Font=UiFont(size,style),AutoSize=false};
    static Font UiFont(float size,FontStyle style){try{return new Font("Segoe UI Variable Text",size,style,GraphicsUnit.Pixel);}catch{return new Font("Segoe UI",size,style,GraphicsUnit.Pixel);}}
}
