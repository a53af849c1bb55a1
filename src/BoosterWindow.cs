/*
 * A dialog that works in one of three modes. It fills a three-column grid with either check
 * results or the top memory users, and it offers buttons that fit the mode. Each action follows
 * the same path: return if busy, call SetBusy(true), run the work on the thread pool, store an
 * outcome message in actionResult, call SetBusy(false), then call InspectAsync. InspectAsync
 * reloads the grid and puts that stored message in front of the fresh status text. The busy flag
 * is shared by every handler. It disables the button panel and blocks closing the form while work
 * is pending.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PcMaintenance {
internal sealed class BoosterWindow:Form{
/// <summary>
/// busy is true while any inspection or action runs. actionResult carries one action's outcome into
/// the next status line and is reset to null after it is shown. closeApp is only assigned in Ram
/// mode and stays null otherwise.
/// </summary>
readonly BoosterMode mode;readonly DataGridView grid;readonly Label status;readonly Button refresh;Button closeApp;bool busy;string actionResult;
/// <summary>
/// Any mode that is not Performance or Ram falls through to the Internet title.
/// </summary>
internal static string TitleFor(BoosterMode mode){
    switch(mode){
        case BoosterMode.Performance:return "Performance Booster";
        case BoosterMode.Ram:return "RAM Booster";
        default:return "Internet Booster";
    }
}
internal BoosterWindow(BoosterMode mode) {
    this.mode = mode;
    Text = TitleFor(mode);
    StartPosition = FormStartPosition.CenterParent;int dpi=SettingsWindow.DpiOf(this);ClientSize = new Size(Palette.ScaleForDpi(940, dpi), Palette.ScaleForDpi(570, dpi));
    MinimumSize = new Size(Palette.ScaleForDpi(740, dpi), Palette.ScaleForDpi(450, dpi)); BackColor = Dashboard.Canvas;
    ForeColor = Dashboard.Ink; Font = new Font("Segoe UI", 10F);
    // There are four rows: the heading, the status line, the grid taking all remaining height, and
    // the button strip, with the fixed heights scaled for DPI.
    var root=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(Palette.ScaleForDpi(18, dpi)),ColumnCount=1,RowCount=4};root.RowStyles.Add(new RowStyle(SizeType.Absolute,Palette.ScaleForDpi(44, dpi)));root.RowStyles.Add(new RowStyle(SizeType.Absolute,Palette.ScaleForDpi(54, dpi)));root.RowStyles.Add(new RowStyle(SizeType.Percent,100));root.RowStyles.Add(new RowStyle(SizeType.Absolute,Palette.ScaleForDpi(58, dpi)));Controls.Add(root);
    var heading=new Label{Text=Text,Dock=DockStyle.Fill,ForeColor=Dashboard.Ink,Font=new Font(Font.FontFamily,20F)};root.Controls.Add(heading,0,0);
    status=new Label{Dock=DockStyle.Fill,ForeColor=Dashboard.Muted,TextAlign=ContentAlignment.MiddleLeft};root.Controls.Add(status,0,1);
    // In Ram mode every column sorts on click. The Working set column (index 1) is compared by the
    // raw Bytes of each row's RamApp Tag rather than its formatted text. Other columns, and rows
    // without a RamApp, keep the default text comparison.
    grid=Dashboard.Grid(mode==BoosterMode.Ram?new[]{"Process","Working set","Category / Details"}:new[]{"Check","Result","Details"},new[]{27f,22f,51f});grid.Dock=DockStyle.Fill;grid.MultiSelect=false;grid.SelectionChanged+=(sender,e)=>UpdateCloseButton();if(mode==BoosterMode.Ram){foreach(DataGridViewColumn column in grid.Columns)column.SortMode=DataGridViewColumnSortMode.Automatic;grid.SortCompare+=(sender,e)=>{if(e.Column.Index!=1)return;var left=grid.Rows[e.RowIndex1].Tag as RamApp;var right=grid.Rows[e.RowIndex2].Tag as RamApp;if(left==null||right==null)return;e.SortResult=left.Bytes.CompareTo(right.Bytes);e.Handled=true;};}root.Controls.Add(grid,0,2);
    var actions=new FlowLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(0,9,0,0),WrapContents=false,AutoScroll=true};root.Controls.Add(actions,0,3);
    // The refresh button is added first to the actions panel, and SetBusy reaches every button
    // through refresh.Parent.
    refresh=AddButton(actions,mode==BoosterMode.Ram?"Refresh":"Run checks",async()=>await InspectAsync());
    // The boost button gets the same accent styling as the RAM boost button.
    if(mode==BoosterMode.Performance){var boost=AddButton(actions,"Boost Performance Now",async()=>await BoostPerformanceAsync());boost.BackColor=Dashboard.Accent;boost.ForeColor=Dashboard.Canvas;boost.FlatAppearance.BorderSize=0;AddButton(actions,"Analyze My PC",async()=>await AnalyzeAsync());AddButton(actions,"Windows Storage",()=>Open("ms-settings:storagesense"));AddButton(actions,"Optimize Drives",()=>OpenSystem("dfrgui.exe"));AddButton(actions,"Disk Management",()=>OpenSystem("diskmgmt.msc"));AddButton(actions,"Startup apps",()=>Open("ms-settings:startupapps"));}
    if(mode==BoosterMode.Ram){var boost=AddButton(actions,"Boost RAM Now",async()=>await BoostRamAsync());boost.BackColor=Dashboard.Accent;boost.ForeColor=Dashboard.Canvas;boost.FlatAppearance.BorderSize=0;closeApp=AddButton(actions,"Request app to close",CloseSelected);AddButton(actions,"Task Manager",()=>OpenSystem("Taskmgr.exe"));}
    if(mode==BoosterMode.Internet){AddButton(actions,"Clear DNS cache",async()=>await ClearDnsAsync());AddButton(actions,"Cloudflare DNS (1.1.1.1)",async()=>await SetDnsAsync("1.1.1.1","1.0.0.1"));AddButton(actions,"Google DNS (8.8.8.8)",async()=>await SetDnsAsync("8.8.8.8","8.8.4.4"));AddButton(actions,"Network settings",()=>Open("ms-settings:network-status"));}
    // The first inspection starts once the form is shown. Closing is cancelled while busy, so
    // pending work never writes to a closed form.
    Dashboard.FitToScreen(this);Shown+=async(sender,e)=>await InspectAsync();FormClosing+=(sender,e)=>{if(busy)e.Cancel=true;};
}
/// <summary>
/// AutoSize lets long captions widen past the scaled minimum size. The action runs directly on each
/// click.
/// </summary>
Button AddButton(Control panel,string caption,Action action){var b=new Button{Text=caption,AutoSize=true,MinimumSize=new Size(Dashboard.Px(132),Dashboard.Px(34)),Padding=new Padding(7,0,7,0),FlatStyle=FlatStyle.Flat,BackColor=Dashboard.PanelColor,ForeColor=Dashboard.Accent};b.Click+=(sender,e)=>action();panel.Controls.Add(b);return b;}
/// <summary>
/// The close button is enabled only when nothing is running, exactly one row is selected, and that
/// row's RamApp has a non-zero window handle.
/// </summary>
void UpdateCloseButton(){if(closeApp!=null){var selected=grid.SelectedRows.Count==1?grid.SelectedRows[0].Tag as RamApp:null;closeApp.Enabled=!busy&&selected!=null&&selected.Window!=IntPtr.Zero;}}
async System.Threading.Tasks.Task InspectAsync(){
    // A call made while busy is dropped, not queued. This is why each action clears busy before
    // calling this method.
    if(busy)return;SetBusy(true);grid.Rows.Clear();status.Text="Collecting readings…";
    try{
        if(mode==BoosterMode.Ram){
            // The list is capped at 40 processes. If two open apps share an Id, ToDictionary
            // throws and the catch below reports it.
            var processes=await System.Threading.Tasks.Task.Run(()=>OptimizationEngine.InspectTopRamProcesses(40));var apps=await System.Threading.Tasks.Task.Run(()=>BoosterChecks.OpenApps());var appByPid=apps.ToDictionary(w=>w.Id,w=>w);
            // A matching open-app entry is preferred because it carries the window handle used for
            // closing. Other processes get a RamApp built from the reading, so the byte sort still
            // works.
            foreach(var item in processes){int row=grid.Rows.Add(item.Name+" (PID "+item.Pid+")",Readings.FormatBytes(item.WorkingSetBytes),item.Category+" — "+item.Title);RamApp app;if(appByPid.TryGetValue(item.Pid,out app))grid.Rows[row].Tag=app;else grid.Rows[row].Tag=new RamApp{Id=item.Pid,Name=item.Name,Bytes=item.WorkingSetBytes,Title=item.Title};}
            status.Text=Readings.MemoryDetails()+". Click 'Boost RAM Now' to trim excess working sets safely without closing apps.";
        } else {
            // The Internet checks are awaited as returned, while the Performance checks are pushed
            // to the thread pool.
            var snapshot= mode==BoosterMode.Internet ? await BoosterChecks.Internet() : await System.Threading.Tasks.Task.Run(()=>BoosterChecks.Performance());
            foreach(var row in snapshot.Rows) grid.Rows.Add(row.Cast<object>().ToArray());status.Text=snapshot.Summary;
        }
        // The stored outcome is shown once, then cleared. Clearing the selection also fires
        // SelectionChanged, which leaves the close button disabled.
        if(actionResult!=null)status.Text=actionResult+"  "+status.Text;actionResult=null;grid.ClearSelection();
    }catch(Exception ex){status.Text="Checks could not complete. "+ex.Message;}finally{SetBusy(false);}
}
/// <summary>
/// Enabling every panel control would also enable the close button, so UpdateCloseButton runs last
/// to reapply its own rule.
/// </summary>
void SetBusy(bool value){busy=value;refresh.Enabled=!value;foreach(Control control in refresh.Parent.Controls)control.Enabled=!value;UpdateCloseButton();}
async void CloseSelected(){
    // Busy and the selection are rechecked, since the button may be clicked before the state
    // refreshes.
    if(busy||grid.SelectedRows.Count!=1)return;var app=grid.SelectedRows[0].Tag as RamApp;if(app==null)return;
    if(MessageBox.Show(this,"Ask "+app.Name+" to close?\n\nSave your work if the app prompts you.","Confirm app close",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK)return;
    // The true or false from RequestClose becomes the message shown after the refresh.
    try{actionResult=BoosterChecks.RequestClose(app)?"Close requested. Check the app for any save prompts, then rerun checks.":"Windows did not accept the close request.";}catch(Exception ex){actionResult="Could not close the selected app. "+ex.Message;}
    await InspectAsync();
}
async System.Threading.Tasks.Task BoostRamAsync(){
    if(busy)return;SetBusy(true);status.Text="Trimming excess working sets across background and idle processes...";
    try{
        RamBoostResult result=await System.Threading.Tasks.Task.Run(()=>OptimizationEngine.BoostRam(true));
        // History is recorded only when the boost returns. A failure only sets the message.
        actionResult=result.Note;History.RecordCurrentUser("RAM Booster","OK",result.Note);
    }catch(Exception ex){actionResult="RAM boost failed: "+ex.Message;}finally{SetBusy(false);}
    // This runs after finally has cleared busy; otherwise InspectAsync would return at once.
    await InspectAsync();
}
async System.Threading.Tasks.Task BoostPerformanceAsync(){
    if(busy)return;SetBusy(true);status.Text="Optimizing Windows power plan, clearing caches, and tuning background priorities...";
    try{
        PerfBoostResult result=await System.Threading.Tasks.Task.Run(()=>OptimizationEngine.BoostPerformance());
        actionResult=result.Summary;History.RecordCurrentUser("Performance Booster","OK",result.Summary);
    }catch(Exception ex){actionResult="Performance boost failed: "+ex.Message;}finally{SetBusy(false);}
    await InspectAsync();
}

async System.Threading.Tasks.Task SetDnsAsync(string primary,string secondary){
    if(busy)return;SetBusy(true);status.Text="Applying DNS ("+primary+") and flushing DNS cache...";
    // The engine's returned text is both the status message and the history detail.
    try{actionResult=await System.Threading.Tasks.Task.Run(()=>OptimizationEngine.SetDnsOnActiveAdapters(primary,secondary));History.RecordCurrentUser("Internet Booster DNS","OK",actionResult);}catch(Exception ex){actionResult="DNS update failed: "+ex.Message;}finally{SetBusy(false);}
    await InspectAsync();
}
async System.Threading.Tasks.Task ClearDnsAsync(){
    // Because of short-circuit evaluation, no confirmation dialog appears when busy.
    if(busy||MessageBox.Show(this,"Clear the Windows DNS resolver cache and run the network checks again?","Confirm DNS cache clear",MessageBoxButtons.OKCancel,MessageBoxIcon.Question)!=DialogResult.OK)return;
    SetBusy(true);status.Text="Asking Windows to clear the DNS cache…";try{actionResult=await System.Threading.Tasks.Task.Run(()=>BoosterChecks.FlushDns());}catch(Exception ex){actionResult="DNS cache clear failed. "+ex.Message;}finally{SetBusy(false);}await InspectAsync();
}
async System.Threading.Tasks.Task AnalyzeAsync(){
    if(busy)return;SetBusy(true);grid.Rows.Clear();status.Text="Analyzing CPU, RAM, disk, startup entries and top apps. This takes about two seconds…";
    // Analysis results are not kept: there is no actionResult or history entry, and the next
    // refresh replaces the rows.
    try{var snapshot=await System.Threading.Tasks.Task.Run(()=>BoosterChecks.Analyze());foreach(var row in snapshot.Rows)grid.Rows.Add(row.Cast<object>().ToArray());status.Text=snapshot.Summary;}catch(Exception ex){status.Text="Analysis could not finish. "+ex.Message;}finally{SetBusy(false);}grid.ClearSelection();
}
/// <summary>
/// The tool name is resolved inside the Windows system directory rather than through the search
/// path.
/// </summary>
void OpenSystem(string name){Open(System.IO.Path.Combine(Environment.SystemDirectory,name));}
/// <summary>
/// Shell execution lets ms-settings URIs and .msc consoles open through their registered handlers.
/// A failure is shown in the status line instead of being thrown.
/// </summary>
void Open(string target){try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(target){UseShellExecute=true});}catch(Exception ex){status.Text="Windows could not open this tool. "+ex.Message;}}
}
}
