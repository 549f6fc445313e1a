using System.Drawing;
using System.Windows.Forms;
namespace CalvaTo;

/// <summary>
/// The per-event EQ of one Spatial object: a preamp in 0.1 dB steps, an enable box and ten
/// graphic bands in 1 dB steps. Every change is written to the stem at once and reported through
/// saved, so the caller can persist it.
/// </summary>
internal sealed class SpatialEqForm : Form
{
    static readonly Color Back = Color.FromArgb(10,14,11), Panel=Color.FromArgb(17,23,19), TextMain=Color.FromArgb(238,243,239), TextMuted=Color.FromArgb(146,160,150);
    /// <summary>
    /// Centre frequencies of the ten bands, the same ones the audition player filters at.
    /// </summary>
    internal static readonly int[] BandHz = [31, 62, 125, 250, 500, 1000, 2000, 4000, 8000, 16000];
    internal const int BandRangeDb = 12;
    public SpatialEqForm(string title, Color accent, SpatialV5Stem stem, Action saved)
    {
        Text=title+" EQ"; AutoScaleMode=AutoScaleMode.None; ClientSize=new Size(640,400); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false; StartPosition=FormStartPosition.CenterParent; BackColor=Back; ForeColor=TextMain;
        var heading=Label(title.ToUpperInvariant()+"  •  EQ",20,FontStyle.Bold,accent); heading.SetBounds(24,16,590,32);
        var enable=new CheckBox{Text="EQ ENABLED",Checked=stem.EqEnabled,ForeColor=TextMain,BackColor=Back,Font=UiFont(13,FontStyle.Bold),Bounds=new Rectangle(26,56,160,28)};
        // The preamp trackbar counts tenths of a dB, so -60 is -6.0 dB.
        var preamp=new TrackBar{Minimum=-BandRangeDb*10,Maximum=BandRangeDb*10,TickFrequency=10,SmallChange=1,LargeChange=10,Value=Math.Clamp((int)Math.Round(stem.EqPreampDb*10),-BandRangeDb*10,BandRangeDb*10),BackColor=Panel,Bounds=new Rectangle(300,54,250,45)};
        var preampLabel=Label("",13,FontStyle.Bold,TextMain); preampLabel.SetBounds(200,60,100,26);
        void ShowPreamp()=>preampLabel.Text=$"PRE {preamp.Value/10f:+0.0;-0.0;0.0} dB";
        ShowPreamp();
        Controls.AddRange(new Control[]{heading,enable,preampLabel,preamp});
        var bands=new TrackBar[BandHz.Length];
        for (int i=0;i<bands.Length;i++)
        {
            int x=26+i*60;
            bands[i]=new TrackBar{Orientation=Orientation.Vertical,Minimum=-BandRangeDb,Maximum=BandRangeDb,TickFrequency=3,SmallChange=1,LargeChange=3,Value=Math.Clamp((int)Math.Round(stem.EqBandsDb[i]),-BandRangeDb,BandRangeDb),BackColor=Panel,Bounds=new Rectangle(x+8,110,45,220)};
            var hz=Label(BandHz[i]>=1000?$"{BandHz[i]/1000}k":BandHz[i].ToString(),12,FontStyle.Bold,TextMuted); hz.SetBounds(x,336,60,22); hz.TextAlign=ContentAlignment.MiddleCenter;
            Controls.AddRange(new Control[]{bands[i],hz});
        }
        var done=new Button{Text="DONE",DialogResult=DialogResult.OK,BackColor=accent,ForeColor=Color.Black,FlatStyle=FlatStyle.Flat,Font=UiFont(13,FontStyle.Bold),Bounds=new Rectangle(504,360,110,32)};done.FlatAppearance.BorderColor=accent;
        Controls.Add(done); AcceptButton=done; CancelButton=done;
        // Handlers are attached after the initial values, so opening the window saves nothing.
        enable.CheckedChanged+=(_,_)=>{stem.EqEnabled=enable.Checked;saved();};
        preamp.ValueChanged+=(_,_)=>{stem.EqPreampDb=preamp.Value/10f;ShowPreamp();saved();};
        for (int i=0;i<bands.Length;i++){int band=i;bands[i].ValueChanged+=(_,_)=>{stem.EqBandsDb[band]=bands[band].Value;saved();};}
    }
    static Label Label(string text,float size,FontStyle style,Color color)=>new(){Text=text,ForeColor=color,BackColor=Back,Font=UiFont(size,style),AutoSize=false};
    static Font UiFont(float size,FontStyle style){try{return new Font("Segoe UI Variable Text",size,style,GraphicsUnit.Pixel);}catch{return new Font("Segoe UI",size,style,GraphicsUnit.Pixel);}}
}
