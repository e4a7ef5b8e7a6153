/*
 * Drives a mod installation dialog: it walks the user through the session's visible option steps,
 * builds an install plan on a background task, and then shows a summary where each file conflict
 * can be decided before the plan is returned. Without a session, or when the session has no
 * visible steps, it goes straight to the summary. Next and Back move through session.VisibleSteps,
 * which is recalculated before each move because selections can change which steps are visible.
 * The cards and imageWarnings dictionaries are rebuilt on each step, and Changed uses them to
 * resync every card. The preparing flag blocks closing while analysis runs.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace SolmeDor;
sealed class ModWizardForm : ModDialog
{
    readonly UserModStore store;
    readonly FomodSession? session;
    readonly ModArchive archive;
    readonly List<ModInput> plain;
    readonly string name,identity,mode,target;
    readonly OutlinedButton next,back;
    /// <summary>
    /// Keyed by option id for the step on screen; Changed walks every entry to resync checks,
    /// descriptions and enabled state after each choice.
    /// </summary>
    readonly Dictionary<string,Control> cards=new();
    /// <summary>
    /// Image problems per option id, kept apart so Changed can re-append them after it rebuilds a
    /// description from Describe.
    /// </summary>
    readonly Dictionary<string,string> imageWarnings=new();
    FomodStep? current;
    /// <summary>
    /// refreshing mutes Changed while checks are set in code; preparing is true while the plan is
    /// analysed; cancelRequested defers a cancel until that work ends.
    /// </summary>
    bool summary,refreshing,preparing,cancelRequested;
    UserModPlan? plan;
    DataGridView? conflicts;
    /// <summary>
    /// Assigned only when Install is pressed on the summary, so it is meaningful only after
    /// DialogResult.OK.
    /// </summary>
    internal UserModPlan Result{get;private set;} = null!;
    internal ModWizardForm(UserModStore store,ModArchive archive,FomodSession? session,List<ModInput> plain,string name,string identity,string mode,string target):base(name)
    {
        this.store=store;this.archive=archive;this.session=session;this.plain=plain;this.name=name;this.identity=identity;this.mode=mode;this.target=target;
        next=Button("Далее",Next,170);back=Button("Назад",Back,120);
        Actions.Controls.Add(next);Actions.Controls.Add(back);Actions.Controls.Add(Button("Отмена",CancelWizard,120));
        // With no cancel button, Escape is not routed to a button here, so cancelling goes through
        // CancelWizard and OnFormClosing, which both respect preparing.
        CancelButton=null;
        Shown+=(_,_)=>{ if(session!=null&&session.VisibleSteps.Count>0) ShowStep(session.VisibleSteps[0]); else PrepareSummary(); };
    }
    void ClearBody()
    {
        // The collection is copied first because controls are removed while it is being walked;
        // disposing them also releases the preview bitmaps.
        foreach(var child in Body.Controls.Cast<Control>().ToList())
        {
            Body.Controls.Remove(child);
            child.Dispose();
        }
        // Drops the reference to the grid that was just disposed.
        cards.Clear();imageWarnings.Clear();conflicts=null;
    }
    void ShowStep(FomodStep step)
    {
        // Recalculate runs before IndexOf so the step number and Back state reflect the current
        // set of visible steps.
        summary=false;current=step;ClearBody();session!.Recalculate();
        int index=session.VisibleSteps.IndexOf(step);
        Heading.Text=name;
        Subheading.Text=$"Шаг {index+1} из {session.VisibleSteps.Count} · {step.Name}";
        next.Text="Далее";back.Enabled=index>0;
        var scroll=new ThemedScrollPanel{Dock=DockStyle.Fill};
        Body.Controls.Add(scroll);
        var content=scroll.Content;
        // Keeps any CheckedChanged raised while cards are built from reaching Changed and calling
        // session.Choose.
        refreshing=true;
        if(session.Document.Image.Length>0)
        {
            try
            {
                var imagePath=archive.Image(session.Document.Root,session.Document.Image);
                if(imagePath!=null)
                {
                    // The image is copied into a new Bitmap and the loaded one is disposed,
                    // because Image.FromFile keeps the file locked while the image is alive.
                    using var source=Image.FromFile(imagePath);
                    var image=new OptionPreview(new Bitmap(source),session.Document.Image,()=>ImageLightbox.ShowFile(this,imagePath,name),name,imagePath)
                    {Width=Math.Max(600,Body.Width-32),Height=160};
                    content.Controls.Add(image);
                }
                else content.Controls.Add(Label("Изображение модуля отсутствует в архиве.",12));
            }
            catch(Exception ex) when(ex is ArgumentException||ex is IOException||ex is OutOfMemoryException)
            {content.Controls.Add(Label("Изображение модуля не удалось прочитать.",12));}
        }
        foreach(var group in step.Groups)
        {
            bool exactlyOne=group.Kind=="SelectExactlyOne";
            var region=new ChoiceGroup(group.Options.Any(o=>o.Image.Length>0)){Text=group.Name,Width=Math.Max(600,Body.Width-32)};
            region.Tag=group;
            foreach(var option in group.Options)
            {
                var type=session.Types[option.Id];
                Control card;
                if(exactlyOne)
                {
                    var radio=new ThemedRadioButton{Text=option.Name,Description=Describe(option,type),Tag=option,Checked=session.Selected.Contains(option.Id)};
                    // Only the newly checked radio reports; session.Choose and the refresh in
                    // Changed clear its siblings.
                    radio.CheckedChanged+=(_,_)=>{if(radio.Checked)Changed(group,option,true);};
                    card=radio;
                }
                else
                {
                    var box=new ThemedCheckBox{Text=option.Name,Description=Describe(option,type),Tag=option,Checked=session.Selected.Contains(option.Id)};
                    box.CheckedChanged+=(_,_)=>Changed(group,option,box.Checked);
                    card=box;
                }
                // As in the refresh in Changed, exactly-one and at-most-one groups are locked when
                // they hold a Required option.
                card.Enabled=type is not("NotUsable" or "Required") && group.Kind!="SelectAll"&&(group.Kind is not("SelectExactlyOne" or "SelectAtMostOne")||!group.Options.Any(o=>session.Types[o.Id]=="Required"));
                cards[option.Id]=card;
                if(option.Image.Length>0)
                {
                    try
                    {
                        var path=archive.Image(session.Document.Root,option.Image);
                        if(path!=null)
                        {
                            using var source=Image.FromFile(path);
                            var preview=new OptionPreview(new Bitmap(source),option.Image,()=>ImageLightbox.ShowFile(this,path,option.Name),option.Name,path)
                            {Location=new Point(14,13)};
                            preview.AccessibleDescription="Увеличить изображение";
                            card.Controls.Add(preview);((IChoiceCard)card).HasPreview=true;
                            // The preview sits 14 pixels in, so card width minus 28 leaves equal
                            // side margins; the value is kept at least 1.
                            card.SizeChanged+=(_,_)=>preview.Width=Math.Max(1,card.Width-28);
                        }
                        else imageWarnings[option.Id]="\r\nИзображение отсутствует в архиве.";
                    }
                    catch(Exception ex) when(ex is ArgumentException||ex is IOException||ex is OutOfMemoryException)
                    {imageWarnings[option.Id]="\r\nИзображение не удалось прочитать.";}
                    ((IChoiceCard)card).Description+=imageWarnings.GetValueOrDefault(option.Id,"");
                }
                region.Controls.Add(card);
            }
            content.Controls.Add(region);
        }
        // When the mod's top-level dependencies fail, only a message is shown; Next is still
        // governed by StepValid.
        if(session.Document.Dependencies!=null&&!session.Environment.Evaluate(session.Document.Dependencies,new Dictionary<string,string>()))
            content.Controls.Add(Label("Не выполнены обязательные зависимости мода. Установка недоступна.",12));
        refreshing=false;
        next.Enabled=session.StepValid(step);
        // Deferred until the current message has been handled, so focus and scrolling apply to the
        // built layout; the disposal check covers a step that was replaced before the callback
        // ran.
        if(IsHandleCreated)BeginInvoke(new Action(()=>{if(!scroll.IsDisposed){next.Focus();scroll.ScrollTo(0);}}));
    }
    /// <summary>
    /// Adds one extra line for the four known types; any other type leaves the description
    /// unchanged.
    /// </summary>
    static string Describe(FomodOption o,string type)=>o.Description+(type=="Required"?"\r\nОбязательный вариант.":type=="Recommended"?"\r\nРекомендуется автором.":type=="NotUsable"?"\r\nНедоступно: зависимости не выполнены.":type=="CouldBeUsable"?"\r\nУсловия использования требуют проверки.":"");
    void Changed(FomodGroup group,FomodOption option,bool value)
    {
        // Drops events raised by the loop below when it sets Checked.
        if(refreshing)return;
        session!.Choose(group,option,value);
        refreshing=true;
        foreach(var pair in cards)
        {
            // An option missing from Types counts as NotUsable, so its card is disabled.
            var o=(FomodOption)pair.Value.Tag!;var type=session.Types.GetValueOrDefault(o.Id,"NotUsable");
            if(pair.Value is ThemedRadioButton radio)radio.Checked=session.Selected.Contains(o.Id);
            if(pair.Value is ThemedCheckBox box)box.Checked=session.Selected.Contains(o.Id);
            ((IChoiceCard)pair.Value).Description=Describe(o,type)+imageWarnings.GetValueOrDefault(o.Id,"");
            // The group is found from the card's ChoiceGroup parent; a card with any other parent
            // is disabled.
            pair.Value.Enabled=type is not("NotUsable" or "Required") && pair.Value.Parent is ChoiceGroup{Tag:FomodGroup g}&&g.Kind!="SelectAll"&&(g.Kind is not("SelectExactlyOne" or "SelectAtMostOne")||!g.Options.Any(x=>session.Types[x.Id]=="Required"));
        }
        refreshing=false;
        next.Enabled=current!=null&&session.StepValid(current);
        // The step count is redrawn because a choice can add or remove visible steps.
        if(current!=null)Subheading.Text=$"Шаг {session.VisibleSteps.IndexOf(current)+1} из {session.VisibleSteps.Count} · {current.Name}";
    }
    void Next()
    {
        if(summary)
        {
            // Commits a pending combo edit so its UseNew value is in the plan before it is
            // returned.
            conflicts?.EndEdit();
            Result=plan!;DialogResult=DialogResult.OK;Close();
            return;
        }
        session?.Recalculate();
        if(session==null){PrepareSummary();return;}
        // An invalid step does nothing; Next should already be disabled in that case.
        if(current==null||!session.StepValid(current))return;
        int i=session.VisibleSteps.IndexOf(current);
        if(i+1<session.VisibleSteps.Count)ShowStep(session.VisibleSteps[i+1]);
        else PrepareSummary();
    }
    void Back()
    {
        if(session==null)return;
        session.Recalculate();
        if(summary)
        {
            // Goes back to the last step that is still visible after recalculation.
            if(session.VisibleSteps.Count>0)ShowStep(session.VisibleSteps.Last());
            return;
        }
        int i=current==null?0:session.VisibleSteps.IndexOf(current);
        if(i>0)ShowStep(session.VisibleSteps[i-1]);
    }
    void CancelWizard()
    {
        if(preparing)
        {
            // Never close underneath running work; mark the cancellation for the
            // completion callback and let the current file finish.
            cancelRequested=true;
            Subheading.Text="Отмена: завершается подготовка текущего файла. Игра не изменена.";
            return;
        }
        DialogResult=DialogResult.Cancel;Close();
    }
    /// <summary>
    /// Closing from the title bar is refused while analysis runs; the request is recorded, and
    /// PrepareSummary closes the form once the work ends.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if(preparing)
        {
            cancelRequested=true;
            e.Cancel=true;
            return;
        }
        base.OnFormClosing(e);
    }
    /// <summary>
    /// Exceptions are caught inside, as expected for async void. Body is disabled so selections
    /// cannot change while the worker reads session.Selected.
    /// </summary>
    async void PrepareSummary()
    {
        if(preparing)return;
        preparing=true;cancelRequested=false;
        next.Enabled=false;back.Enabled=false;
        Body.Enabled=false;
        Subheading.Text="Подготовка итогового набора и анализ конфликтов… Игра ещё не изменена.";
        try
        {
            plan=await System.Threading.Tasks.Task.Run(()=>
            {
                // Files come from resolving the session's choices, or from the plain list when
                // there is no session; ConfigHash becomes an empty string then.
                var files=session!=null?session.Document.ResolveFiles(session,store):plain;
                return store.Analyze(name,identity,archive.Fingerprint,files,mode,target,session?.Document.ConfigHash??"",session?.Selected);
            });
            // The await resumes on the UI thread, so controls can be touched here.
            preparing=false;Body.Enabled=true;
            if(cancelRequested)
            {
                DialogResult=DialogResult.Cancel;Close();
            }
            else ShowSummary();
        }
        catch(Exception ex)
        {
            preparing=false;Body.Enabled=true;
            if(cancelRequested)
            {
                DialogResult=DialogResult.Cancel;Close();
                return;
            }
            SolrotorDialog.Show(this,"Невозможно подготовить установку",ex.Message);
            // Next stays disabled after a failure; Back is enabled only if the current step has
            // one before it.
            next.Enabled=false;back.Enabled=session!=null&&current!=null&&session.VisibleSteps.IndexOf(current)>0;
        }
    }
    void ShowSummary()
    {
        summary=true;ClearBody();
        Heading.Text="Итог установки · "+name;
        Subheading.Text="Игра ещё не изменена. Приоритет совпадающих файлов определяется выбранным решением; порядок плагинов учитывается отдельно.";
        back.Enabled=session!=null&&session.VisibleSteps.Count>0;next.Text="Установить";next.Enabled=true;
        var layout=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=5};
        // Two fixed rows for the counts and buttons; the rest is split 55/25/20 between the
        // conflict grid, file list and diagnostics.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute,60));layout.RowStyles.Add(new RowStyle(SizeType.Absolute,54));layout.RowStyles.Add(new RowStyle(SizeType.Percent,55));layout.RowStyles.Add(new RowStyle(SizeType.Percent,25));layout.RowStyles.Add(new RowStyle(SizeType.Percent,20));
        Body.Controls.Add(layout);
        var counts=Label("",12);counts.Dock=DockStyle.Fill;layout.Controls.Add(counts,0,0);
        var decisions=new FlowLayoutPanel{Dock=DockStyle.Fill,WrapContents=false};
        layout.Controls.Add(decisions,0,1);
        conflicts=Grid();
        conflicts.Columns.Add(new DataGridViewTextBoxColumn{Name="Path",HeaderText="Путь",ReadOnly=true,FillWeight=32});
        conflicts.Columns.Add(new DataGridViewTextBoxColumn{Name="Old",HeaderText="Текущий источник",ReadOnly=true,FillWeight=24});
        conflicts.Columns.Add(new DataGridViewTextBoxColumn{Name="New",HeaderText="Новый источник",ReadOnly=true,FillWeight=20});
        var decision=new DataGridViewComboBoxColumn{Name="Decision",HeaderText="Использовать"};
        decision.Items.Add("Новые файлы");
        decision.Items.Add("Существующие файлы");
        decision.FillWeight=24;decision.FlatStyle=FlatStyle.Flat;
        conflicts.Columns.Add(decision);
        void refreshCount()
        {
            // For example, with 3 new files, 2 conflicts (one using the new file) and 1 identical
            // file, this shows added 3, identical 1, replaced 1, kept 1.
            counts.Text=$"Добавится: {plan!.Files.Count(f=>f.CurrentHash==null)} · Идентичных: {plan.Files.Count(f=>f.Identical)} · Будут заменены файлы: {plan.Files.Count(f=>f.Conflict&&f.UseNew)} · Существующих сохранится: {plan.Files.Count(f=>f.Conflict&&!f.UseNew)} · Устаревших файлов пакета: {plan.RetiredPaths.Count} · Удалится несовместимых ресурсов: {plan.Removals.Count(f=>f.Hash!=null)}";
        }
        // Only conflicting files get rows; each row's Tag holds its entry so an edit can update
        // UseNew.
        foreach(var f in plan!.Files.Where(f=>f.Conflict))
        {
            int row=conflicts.Rows.Add(f.Path,f.CurrentSource,f.NewSource,f.UseNew?"Новые файлы":"Существующие файлы");
            conflicts.Rows[row].Tag=f;conflicts.Rows[row].Cells[0].ToolTipText=f.Path;
        }
        // Commits the combo choice at once, so CellValueChanged fires on selection and not only
        // when the cell loses focus.
        conflicts.CurrentCellDirtyStateChanged+=(_,_)=>{if(conflicts.IsCurrentCellDirty)conflicts.CommitEdit(DataGridViewDataErrorContexts.Commit);};
        // Column 3 is Decision; UseNew becomes true only for the new-files label.
        conflicts.CellValueChanged+=(_,e)=>{if(e.RowIndex>=0&&e.ColumnIndex==3){((ModConflict)conflicts.Rows[e.RowIndex].Tag!).UseNew=Equals(conflicts.Rows[e.RowIndex].Cells[3].Value,"Новые файлы");refreshCount();}};
        // Invalid combo values are ignored rather than thrown.
        conflicts.DataError+=(_,e)=>e.ThrowException=false;
        void set(bool useNew)
        {
            // Each assignment raises CellValueChanged, which updates that row's UseNew.
            foreach(DataGridViewRow r in conflicts.Rows)r.Cells[3].Value=useNew?"Новые файлы":"Существующие файлы";
            refreshCount();
        }
        decisions.Controls.Add(Button("Использовать новые файлы",()=>set(true),250));
        decisions.Controls.Add(Button("Оставить существующие файлы",()=>set(false),285));
        // Only hides or shows the grid; decisions are unchanged.
        decisions.Controls.Add(Button("Список конфликтов",()=>conflicts.Visible=!conflicts.Visible,175));
        layout.Controls.Add(conflicts,0,2);
        var list=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Both,WordWrap=false,BackColor=UiTheme.WindowBackground,ForeColor=UiTheme.TextSecondary,Font=UiTheme.CreateFont(UiFontRole.Body,10F)};
        // Lists files first, then retired package paths, then resource removals.
        list.Text=string.Join(Environment.NewLine,plan.Files.Select(f=>(f.Identical?"Идентичный: ":f.Conflict?"Конфликт: ":"Добавить: ")+f.Path).Concat(plan.RetiredPaths.Select(p=>"Убрать из заменяемого пакета / восстановить следующего владельца: "+p)).Concat(plan.Removals.Select(p=>"Удалить несовместимый ресурс: "+p.Path)));
        layout.Controls.Add(list,0,3);
        var diagnostics=new TextBox{Multiline=true,ReadOnly=true,Dock=DockStyle.Fill,ScrollBars=ScrollBars.Vertical,BackColor=UiTheme.Surface,ForeColor=UiTheme.TextSecondary,BorderStyle=BorderStyle.None,Font=UiTheme.CreateFont(UiFontRole.Body,10F)};
        // DefaultIfEmpty puts a fixed note about the limits of the check in place of an empty
        // warning list.
        diagnostics.Text=string.Join(Environment.NewLine,plan.Warnings.DefaultIfEmpty("Проверяются отдельные пути и хеши файлов. Конфликты внутри BSA и записей плагинов не анализируются."));
        layout.Controls.Add(diagnostics,0,4);
        // Fills the counts for the initial decisions.
        refreshCount();
    }
}
