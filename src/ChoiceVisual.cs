/*
 * Draws a card-style radio button or checkbox onto a host control and animates its hover and
 * selection. The constructor subscribes to the owner's mouse, enable and focus events, so the
 * hover animation, the pressed state and the cursor follow the pointer; every animation step calls
 * owner.Invalidate. The host calls SelectionChanged when its checked state changes and calls Paint
 * from its paint handler, and Paint reads the checked state through the selected delegate. Dispose
 * releases the two animations and the three fonts.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
namespace SolmeDor;
/// <summary>One material renderer for radio and checkbox controls.</summary>
internal sealed class ChoiceVisual : IDisposable{ readonly Control owner; readonly Func<bool> selected; readonly UiMotion hover, selection; readonly Font caption=UiTheme.CreateFont(UiFontRole.Body,12.5f), detail=UiTheme.CreateFont(UiFontRole.Body,12), accent=UiTheme.CreateFont(UiFontRole.Heading,26); bool pressed;
 /// <summary>
 /// MouseLeave also clears pressed, so a press dragged off the control does not leave the card
 /// drawn pressed. The cursor is switched only when Enabled changes.
 /// </summary>
 internal ChoiceVisual(Control owner,Func<bool> selected){this.owner=owner;this.selected=selected;hover=new(owner.Invalidate,UiEasing.EaseOut);selection=new(owner.Invalidate,UiEasing.EaseOut);owner.MouseEnter+=(_,_)=>hover.To(1,UiStandards.HoverMilliseconds);owner.MouseLeave+=(_,_)=>{hover.To(0,UiStandards.HoverMilliseconds);pressed=false;};owner.MouseDown+=(_,_)=>{pressed=true;owner.Invalidate();};owner.MouseUp+=(_,_)=>{pressed=false;owner.Invalidate();};owner.EnabledChanged+=(_,_)=>{owner.Cursor=owner.Enabled?Cursors.Hand:Cursors.Default;owner.Invalidate();};owner.GotFocus+=(_,_)=>owner.Invalidate();owner.LostFocus+=(_,_)=>owner.Invalidate();}
 /// <summary>
 /// The animation heads to 1 or 0 from the current selected() value. Child controls are invalidated
 /// as well, so anything nested in the card repaints with it.
 /// </summary>
 internal void SelectionChanged(){selection.To(selected()?1:0,UiTheme.SelectionDuration);foreach(Control child in owner.Controls)child.Invalidate();owner.Invalidate();}
 /// <summary>
 /// The card is inset 4 by 3 pixels and trimmed by 9, and Math.Max keeps it at least 2x2. For a
 /// 300x200 owner the card is (4,3,291,191). The shadow appears only while hovered or selected. The
 /// fill blends Card toward SurfaceRaised by the larger of the two animation values, and a press
 /// overrides it with Surface.
 /// </summary>
 internal void Paint(Graphics g,string text,string description,bool hasPreview,bool radio,bool focused,List<string> emphasizedText){g.SmoothingMode=SmoothingMode.AntiAlias;g.Clear(UiTheme.Surface);var card=new Rectangle(4,3,Math.Max(2,owner.Width-9),Math.Max(2,owner.Height-9));if(hover.Value>.01||selected())MaterialPainter.Shadow(g,card,3);var fill=owner.Enabled?UiTheme.Mix(UiTheme.Card,UiTheme.SurfaceRaised,Math.Max(selection.Value,hover.Value)):UiTheme.Surface;MaterialPainter.Surface(g,card,pressed?UiTheme.Surface:fill,false);using(var border=new Pen(owner.Enabled&&selected()?UiTheme.LineStrong:UiTheme.Mix(UiTheme.LineSubtle,UiTheme.Line,hover.Value)))g.DrawRectangle(border,card);
 // With a preview, 185 pixels are kept clear at the top; otherwise 20. The 15x15 indicator sits at
 // x=20, 6 pixels below that. A radio mark is the ellipse inset by 4 on each side (a 7x7 dot). A
 // checkbox mark is a three-point check line.
 var heroHeight=hasPreview?185:20;var indicator=new Rectangle(20,heroHeight+6,15,15);using(var control=new Pen(owner.Enabled?UiTheme.LineStrong:UiTheme.TextDisabled,1f)){if(radio)g.DrawEllipse(control,indicator);else g.DrawRectangle(control,indicator);}if(selected())using(var mark=new SolidBrush(owner.Enabled?UiTheme.Selection:UiTheme.TextDisabled))if(radio)g.FillEllipse(mark,Rectangle.Inflate(indicator,-4,-4));else using(var check=new Pen(mark,1.7f))g.DrawLines(check,new[]{new Point(indicator.Left+3,indicator.Top+7),new Point(indicator.Left+6,indicator.Top+11),new Point(indicator.Left+12,indicator.Top+4)});
 // Titles of three characters or fewer without a preview use the 26-point accent font. The title
 // is measured at width Width-66 with a 1000-pixel height cap to get its wrapped height, and its
 // box is 3 pixels taller than that.
 var titleFont=!hasPreview&&text.Length<=3?accent:caption;int textLeft=46,textWidth=Math.Max(1,owner.Width-66);var titleFlags=TextFormatFlags.WordBreak|TextFormatFlags.NoPadding;int titleHeight=TextRenderer.MeasureText(text,titleFont,new Size(textWidth,1000),titleFlags).Height;UiText.Draw(g,text,titleFont,new Rectangle(textLeft,heroHeight,textWidth,titleHeight+3),owner.Enabled?UiTheme.TextPrimary:UiTheme.TextDisabled,titleFlags);if(!String.IsNullOrWhiteSpace(description))
 {
  // The description box starts 14 pixels below the title and has Height-heroHeight-titleHeight-27
  // pixels, at least 1. For Height 200, no preview and titleHeight 20, it spans y=54 with height
  // 133. emphasizedText must be non-null; if it has entries, those words are drawn in the primary
  // color.
  var detailBounds=new Rectangle(20,heroHeight+titleHeight+14,Math.Max(1,owner.Width-40),Math.Max(1,owner.Height-heroHeight-titleHeight-27));if(emphasizedText.Count==0)UiText.Draw(g,description,detail,detailBounds,owner.Enabled?UiTheme.TextSecondary:UiTheme.TextDisabled,titleFlags);else ChoiceDescriptionText.Draw(g,description,detail,detailBounds,owner.Enabled?UiTheme.TextSecondary:UiTheme.TextDisabled,owner.Enabled?UiTheme.TextPrimary:UiTheme.TextDisabled,emphasizedText);
 }
 // The dotted focus frame sits 3 pixels inside the card border.
 if(focused)using(var focus=new Pen(UiTheme.LineStrong){DashStyle=DashStyle.Dot})g.DrawRectangle(focus,Rectangle.Inflate(card,-3,-3));}
 public void Dispose(){hover.Dispose();selection.Dispose();caption.Dispose();detail.Dispose();accent.Dispose();}}
