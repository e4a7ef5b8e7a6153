/*
 * Builds borderless, themed modal dialogs for mod installation. A base form lays out a four-row
 * grid inside an outlined card: heading, subheading, body and action buttons. Subclasses fill Body
 * and Actions through the protected factory helpers. ModPickDialog asks the user to pick one list
 * entry and reports both the index and a mode string, while ModResultDialog shows an
 * OperationResult's messages separated by blank lines. Callers should check DialogResult before
 * reading Mode or SelectedIndex.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace SolmeDor;

internal class ModDialog : Form
{
    /// <summary>
    /// The constructor assigns fresh instances to these fields before any subclass constructor body
    /// runs, so subclasses always reach the controls that are actually placed in LayoutRoot.
    /// </summary>
    protected TableLayoutPanel LayoutRoot=new();
    protected Panel Body=new();
    protected Label Heading=new();
    protected Label Subheading=new();
    protected FlowLayoutPanel Actions=new();
    internal ModDialog(string title)
    {
        Text=title;
        FormBorderStyle=FormBorderStyle.None;
        StartPosition=FormStartPosition.CenterParent;
        AutoScaleMode=AutoScaleMode.Dpi;
        ClientSize=new Size(1080,740);
        MinimumSize=new Size(760,560);
        BackColor=UiTheme.WindowBackground;
        ForeColor=UiTheme.TextPrimary;
        Font=UiTheme.BodyFont;
        Padding=new Padding(18);
        ShowInTaskbar=false;

        OutlinedPanel card=new(){Dock=DockStyle.Fill,Padding=new Padding(24),BackColor=UiTheme.Surface,BorderColor=UiTheme.Line};
        Controls.Add(card);
        LayoutRoot=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=4,BackColor=Color.Transparent};
        // The first two rows are fixed at 48 pixels for the heading and subheading, the body takes
        // all remaining height, and the last row auto-sizes to the Actions panel.
        LayoutRoot.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
        LayoutRoot.RowStyles.Add(new RowStyle(SizeType.Absolute,48));
        LayoutRoot.RowStyles.Add(new RowStyle(SizeType.Percent,100));
        LayoutRoot.RowStyles.Add(new RowStyle());
        card.Controls.Add(LayoutRoot);
        Heading=new Label{Text=title,Dock=DockStyle.Fill,Font=UiTheme.CreateFont(UiFontRole.Heading,23),ForeColor=UiTheme.TextPrimary,AutoEllipsis=true};
        Subheading=new Label{Dock=DockStyle.Fill,Font=UiTheme.BodyFont,ForeColor=UiTheme.TextSecondary,AutoEllipsis=true};
        Body=new Panel{Dock=DockStyle.Fill,BackColor=UiTheme.Surface};
        // With right-to-left flow the first button added sits rightmost and later buttons stack
        // leftward; GrowAndShrink lets the last row get taller when the buttons wrap.
        Actions=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.RightToLeft,WrapContents=true,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,Padding=new Padding(0,10,0,0)};
        LayoutRoot.Controls.Add(Heading,0,0);
        LayoutRoot.Controls.Add(Subheading,0,1);
        LayoutRoot.Controls.Add(Body,0,2);
        LayoutRoot.Controls.Add(Actions,0,3);
    }
    protected override void OnShown(EventArgs e)
    {
        // The window is kept 32 pixels smaller than the working area. For example, a
        // 728-pixel-high area caps a 740-pixel-high dialog at 696 and leaves a 1080 width alone on
        // a 1366-wide area, then recentres the window.
        Rectangle area=Screen.FromControl(this).WorkingArea;
        if(Width>area.Width-32||Height>area.Height-32)
        {
            // MinimumSize is lowered first because a form will not take a Size below its
            // MinimumSize.
            MinimumSize=new Size(Math.Min(MinimumSize.Width,area.Width-32),Math.Min(MinimumSize.Height,area.Height-32));
            Size=new Size(Math.Min(Width,area.Width-32),Math.Min(Height,area.Height-32));
            Location=new Point(area.Left+((area.Width-Width)/2),area.Top+((area.Height-Height)/2));
        }
        base.OnShown(e);
    }
    protected OutlinedButton Button(string text,Action action,int width=170)
    {
        OutlinedButton b=new(){Text=text,Width=width,Height=42,Margin=new Padding(8,0,0,0),Font=UiTheme.CreateFont(UiFontRole.Body,11)};
        b.Click+=(_,_)=>action();
        return b;
    }
    /// <summary>
    /// The label wraps at the body width minus 40, but never below 500 pixels, which covers the
    /// case where the body has not been laid out yet; a maximum height of 0 means height is
    /// unlimited.
    /// </summary>
    protected Label Label(string text,float size=12)=>new(){Text=text,AutoSize=true,MaximumSize=new Size(Math.Max(500,Body.Width-40),0),Font=UiTheme.CreateFont(UiFontRole.Body,size),ForeColor=UiTheme.TextSecondary,Margin=new Padding(4,8,4,12)};
    protected DataGridView Grid()=>new(){Dock=DockStyle.Fill,BackgroundColor=UiTheme.WindowBackground,BorderStyle=BorderStyle.None,AllowUserToAddRows=false,AllowUserToDeleteRows=false,RowHeadersVisible=false,AutoSizeColumnsMode=DataGridViewAutoSizeColumnsMode.Fill,SelectionMode=DataGridViewSelectionMode.FullRowSelect,MultiSelect=false,EnableHeadersVisualStyles=false,GridColor=UiTheme.LineSubtle,Font=UiTheme.CreateFont(UiFontRole.Body,11),DefaultCellStyle={BackColor=UiTheme.Surface,ForeColor=UiTheme.TextPrimary,SelectionBackColor=UiTheme.SurfaceHover,SelectionForeColor=UiTheme.TextPrimary},ColumnHeadersDefaultCellStyle={BackColor=UiTheme.SurfaceRaised,ForeColor=UiTheme.TextPrimary,SelectionBackColor=UiTheme.SurfaceHover,SelectionForeColor=UiTheme.TextPrimary},RowTemplate={Height=30}};
    protected ListBox List()
    {
        ListBox list=new(){Dock=DockStyle.Fill,BackColor=UiTheme.WindowBackground,ForeColor=UiTheme.TextPrimary,Font=UiTheme.BodyFont,BorderStyle=BorderStyle.FixedSingle,DrawMode=DrawMode.OwnerDrawFixed,ItemHeight=28,HorizontalScrollbar=true};
        list.DrawItem+=(_,e)=>{
            // DrawItem can fire with index -1, for example when the list is empty, and there is no
            // item to draw.
            if(e.Index<0)
            {
                return;
            }
            using(SolidBrush background=new((e.State&DrawItemState.Selected)!=0?UiTheme.SurfaceHover:UiTheme.WindowBackground))
            {
                e.Graphics.FillRectangle(background,e.Bounds);
                // Deflating the bounds by 5 pixels on each side gives the text a horizontal inset
                // inside the painted row.
                UiText.Draw(e.Graphics,list.Items[e.Index]?.ToString()??"",list.Font,Rectangle.Inflate(e.Bounds,-5,0),UiTheme.TextPrimary,TextFormatFlags.Left|TextFormatFlags.VerticalCenter|TextFormatFlags.SingleLine|TextFormatFlags.NoPadding);
            }
        };
        return list;
    }
}
internal sealed class ModPickDialog : ModDialog
{
    private readonly ListBox choices;
    internal string Mode{get;private set;}="Separate";
    /// <summary>
    /// This is -1 when nothing is selected.
    /// </summary>
    internal int SelectedIndex=>choices.SelectedIndex;
    internal ModPickDialog(string title,IEnumerable<string> items,bool reinstall=false):base(title)
    {
        ClientSize=new Size(800,480);
        Subheading.Text=reinstall?"Выберите установленный пакет и действие. Имя архива само по себе не определяет мод.":"В архиве несколько вариантов корня. Выберите нужный установщик или папку Data.";
        choices=List();choices.Items.AddRange(items.Cast<object>().ToArray());Body.Controls.Add(choices);
        // The first entry is preselected so Finish accepts an immediate click.
        if(choices.Items.Count>0)
        {
            choices.SelectedIndex=0;
        }
        // Cancel leaves Mode at its default "Separate", so the mode value alone cannot tell a
        // cancel from a choice.
        Actions.Controls.Add(Button("Отмена",()=>{DialogResult=DialogResult.Cancel;Close();},110));
        if(reinstall)
        {
            Actions.Controls.Add(Button("Установить отдельно",()=>Finish("Separate"),210));
            Actions.Controls.Add(Button("Объединить",()=>Finish("Merge"),150));
            Actions.Controls.Add(Button("Заменить",()=>Finish("Replace"),140));
        }
        else
        {
            Actions.Controls.Add(Button("Продолжить",()=>Finish("Choose"),170));
        }
    }
    /// <summary>
    /// Every mode except "Separate" needs a selected entry; without one the click is ignored and
    /// the dialog stays open.
    /// </summary>
    private void Finish(string mode)
    {
        if(mode!="Separate"&&choices.SelectedIndex<0)
        {
            return;
        }
        Mode=mode;
        DialogResult=DialogResult.OK;
        Close();
    }
}
internal sealed class ModResultDialog : ModDialog
{
    internal ModResultDialog(OperationResult result):base("Установка мода завершена")
    {
        ClientSize=new Size(900,560);
        Subheading.Text="Результат установки выбранного набора файлов.";
        // Each message becomes its own paragraph, separated by a blank line.
        TextBox details=new(){Dock=DockStyle.Fill,ReadOnly=true,Multiline=true,ScrollBars=ScrollBars.Vertical,WordWrap=true,BorderStyle=BorderStyle.None,BackColor=UiTheme.Surface,ForeColor=UiTheme.TextPrimary,Font=UiTheme.BodyFont,TabStop=false,Text=string.Join(Environment.NewLine+Environment.NewLine,result.Messages)};
        Body.Controls.Add(details);Actions.Controls.Add(Button("Закрыть",Close,140));
        // Select(0,0) clears the text selection a read-only box may show on first display, and
        // focus moves to the close button, the only control in Actions.
        Shown+=(_,_)=>{details.Select(0,0);Actions.Controls[0].Focus();};
    }
}
