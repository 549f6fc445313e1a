using System.Drawing;
using System.Windows.Forms;
using NAudio.CoreAudioApi;
namespace CalvaTo;

/// <summary>
/// The exterior-engine proving ride: a folder of ext_fa01_on/off RPM layers played by
/// SpatialEnginePlayer on the four outputs, driven by Assetto telemetry and placed on the map.
/// Rear level and balance are the Core values at the time the window opened.
/// </summary>
internal sealed class SpatialEngineProofForm : Form
{
    static readonly Color Back = Color.FromArgb(10,14,11), Panel=Color.FromArgb(17,23,19), TextMain=Color.FromArgb(238,243,239), TextMuted=Color.FromArgb(146,160,150);
    private readonly SpatialEnginePlayer player;
    private readonly AssettoTelemetryReader reader = new();
    private readonly TelemetryBus telemetry = new();
    private readonly System.Windows.Forms.Timer poll = new() { Interval = 20 };
    private readonly Label status;
    private readonly Button start;
    internal bool Running { get; private set; }
    internal string Status => status.Text;

    public SpatialEngineProofForm(Color accent, int rearLevel, int balance, MMDevice front, MMDevice? left, MMDevice? right, MMDevice? under, int latencyMs)
    {
        Text="Spatial Engine Proof"; AutoScaleMode=AutoScaleMode.None; ClientSize=new Size(620,760); MinimumSize=new Size(520,640); StartPosition=FormStartPosition.CenterParent; BackColor=Back; ForeColor=TextMain;
        var title=Label("ENGINE PROOF",26,FontStyle.Bold,accent); title.SetBounds(24,16,560,40);
        var sub=Label("Exterior engine RPM layers • "+front.FriendlyName,13,FontStyle.Bold,TextMuted); sub.SetBounds(26,56,560,24);
        var map=new CarMapControl(accent, engineOnly: true){Bounds=new Rectangle(24,88,572,520),Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Bottom};
        var folder=Button("CHOOSE LAYER FOLDER",Panel,TextMain); folder.SetBounds(24,620,230,42); folder.Anchor=AnchorStyles.Left|AnchorStyles.Bottom;
        start=Button("START",accent,Color.Black); start.SetBounds(266,620,150,42); start.Anchor=AnchorStyles.Left|AnchorStyles.Bottom;
        var reset=Button("RESET POSITION",Panel,TextMain); reset.SetBounds(428,620,168,42); reset.Anchor=AnchorStyles.Right|AnchorStyles.Bottom;
        status=Label("Choose the folder containing the ext_fa01_on/off WAV layers.",13,FontStyle.Regular,TextMuted); status.SetBounds(26,676,570,60); status.Anchor=AnchorStyles.Left|AnchorStyles.Right|AnchorStyles.Bottom;
        Controls.AddRange(new Control[]{title,sub,map,folder,start,reset,status});
        // The map's single engine stem is the one the player places; dragging it moves the sound
        // from the next buffer on.
        player=new SpatialEnginePlayer(front,left,right,under,latencyMs,map.Stems[0],()=>(rearLevel,balance),telemetry.Snapshot);
        player.StatusChanged+=text=>OnUi(()=>status.Text=text);
        player.Failed+=error=>OnUi(()=>{status.Text="Engine proof stopped: "+error.Message;StopEngine();});
        folder.Click+=(_,_)=>{using var dialog=new FolderBrowserDialog{Description="Folder with ext_fa01_on_*.wav and ext_fa01_off_*.wav"};if(dialog.ShowDialog(this)==DialogResult.OK)Try(()=>LoadLayers(dialog.SelectedPath));};
        start.Click+=(_,_)=>Try(()=>{if(Running)StopEngine();else StartEngine();});
        reset.Click+=(_,_)=>map.ResetSelectedStem();
        poll.Tick+=(_,_)=>{if(reader.TryRead(out var t))telemetry.Publish(t);};
        FormClosed+=(_,_)=>{poll.Dispose();player.Dispose();reader.Dispose();};
    }

    internal void LoadLayers(string folder) => player.LoadExteriorFolder(folder);
    internal void StartEngine() { player.Start(); Running=true; start.Text="STOP"; poll.Start(); }
    internal void StopEngine() { poll.Stop(); player.Stop(); Running=false; start.Text="START"; }

    private void Try(Action action){try{action();}catch(Exception ex){status.Text=ex.Message;}}
    private void OnUi(Action action){if(IsDisposed)return;if(InvokeRequired)BeginInvoke(action);else action();}
    static Button Button(string text,Color back,Color fore){var b=new Button{Text=text,BackColor=back,ForeColor=fore,FlatStyle=FlatStyle.Flat,Font=UiFont(13,FontStyle.Bold)};b.FlatAppearance.BorderColor=back;return b;}
    static Label Label(string text,float size,FontStyle style,Color color)=>new(){Text=text,ForeColor=color,BackColor=Back,Font=UiFont(size,style),AutoSize=false};
    static Font UiFont(float size,FontStyle style){try{return new Font("Segoe UI Variable Text",size,style,GraphicsUnit.Pixel);}catch{return new Font("Segoe UI",size,style,GraphicsUnit.Pixel);}}
}
