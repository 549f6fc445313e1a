/*
 * Shows a fixed-size modal dialog that tells the user which five sounds Spatial recreates for the
 * named car and which stay with Assetto. The user answers through its two buttons. "OPEN CONTENT
 * MANAGER" returns DialogResult.OK and "NOT YET" returns DialogResult.Cancel, so the caller reads
 * the choice from the result of ShowDialog.
 */
using System.Drawing;
using System.Windows.Forms;
namespace CalvaTo;

internal sealed class LiveAudioInstructionForm : Form
{
    static readonly Color Back = Color.FromArgb(10,14,11), Panel=Color.FromArgb(17,23,19), TextMain=Color.FromArgb(238,243,239), TextMuted=Color.FromArgb(146,160,150);
    public LiveAudioInstructionForm(Color accent, string car)
    {
        // With AutoScaleMode.None and pixel-unit fonts, nothing is rescaled for DPI, so the
        // hard-coded SetBounds coordinates below always line up with the text they hold.
        Text="Live Audio Setup"; AutoScaleMode=AutoScaleMode.None; ClientSize=new Size(610,390); FormBorderStyle=FormBorderStyle.FixedDialog; MaximizeBox=false; MinimizeBox=false; StartPosition=FormStartPosition.CenterParent; BackColor=Back; ForeColor=TextMain;
        var title=Label("LIVE AUDIO SETUP",26,FontStyle.Bold,accent); title.SetBounds(28,22,550,40);
        var sub=Label(car.ToUpperInvariant(),14,FontStyle.Bold,TextMuted); sub.SetBounds(30,61,550,28);
        // The text wraps inside the fixed 550×205 box, so longer guidance needs a taller box or it
        // will be clipped.
        var guidance=Label("Spatial will recreate and position these five supported sounds:\n\nENGINE EXTERIOR  •  ENGINE INTERIOR  •  TRANSMISSION  •  TURBO  •  WIND\n\nKeep Assetto MASTER audible. Tyres, surfaces, brakes, dirt, car components, track, skids, impacts and every Shared / Default sound still come from Assetto. If you reduce a duplicate, change only its matching engine or wind control; never mute Assetto globally.\n\nPhase 1 START WIRED STEREO is not required. Spatial opens the calibrated outputs directly.",15,FontStyle.Regular,TextMain);
        guidance.SetBounds(30,100,550,205);
        var open=new Button{Text="OPEN CONTENT MANAGER",DialogResult=DialogResult.OK,BackColor=accent,ForeColor=Color.Black,FlatStyle=FlatStyle.Flat,Font=UiFont(14,FontStyle.Bold),Bounds=new Rectangle(320,325,260,43)};open.FlatAppearance.BorderColor=accent;
        var later=new Button{Text="NOT YET",DialogResult=DialogResult.Cancel,BackColor=Panel,ForeColor=TextMain,FlatStyle=FlatStyle.Flat,Font=UiFont(13,FontStyle.Bold),Bounds=new Rectangle(30,325,120,43)};later.FlatAppearance.BorderColor=Color.FromArgb(50,62,54);
        // Enter triggers the OK button and Escape triggers Cancel, and either one closes the
        // dialog through the button's DialogResult.
        AcceptButton=open; CancelButton=later; Controls.AddRange(new Control[]{title,sub,guidance,open,later});
    }
    /// <summary>
    /// AutoSize is off so that each label keeps the bounds set for it and wraps within that width.
    /// </summary>
    static Label Label(string text,float size,FontStyle style,Color color)=>new(){Text=text,ForeColor=color,BackColor=Back,Font=UiFont(size,style),AutoSize=false};
    /// <summary>
    /// The preferred family is used unless constructing it throws, in which case Segoe UI is used;
    /// size is in pixels, not points.
    /// </summary>
    static Font UiFont(float size,FontStyle style){try{return new Font("Segoe UI Variable Text",size,style,GraphicsUnit.Pixel);}catch{return new Font("Segoe UI",size,style,GraphicsUnit.Pixel);}}
}
