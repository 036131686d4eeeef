/*
 * Builds the main window of an OPC data access server that holds a tree with one root, controller
 * nodes under it and tag nodes under each controller, and it keeps that tree and the SLIK server
 * component in step. MainForm_Load first checks the stored serial and authorization, then builds
 * the tree, loads the last project and starts the COM server. The slikda handlers then serve
 * client writes and update requests by reading and writing the OPCTagNode found through each tag's
 * UserData. Opening, clearing and saving a project go through a progress window. The heavy work is
 * queued on the thread pool but marshalled back to the UI thread with Invoke, so it always touches
 * the tree from that thread. The edited flag, lastfile and the title bar are kept in step through
 * updateTB and setFile.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Threading;
using System.Diagnostics;
using LorriRio;
using NDI.SLIKDA.Interop;
using MWA.Progress;
using System.Reflection;

namespace SolvoLix
{

/// <summary> 
/// Summary description for MainForm
/// </summary>
public class MainForm : System.Windows.Forms.Form
{
	/// <summary>
	/// Shown in the title set by InitializeComponent; the constructor then appends the assembly
	/// version in parentheses.
	/// </summary>
	private string SOFTWARE_VERSION = "2.21F";
	private System.Windows.Forms.TreeView tree;
	/// <summary>
	/// The root node of the tree; work_openMI_Click and work_openProject replace it with a
	/// deserialized node, so no other code may keep a reference to an old root.
	/// </summary>
	private OPCRootNode root = new OPCRootNode();
	private System.Windows.Forms.MainMenu mainMenu;
	private System.Windows.Forms.MenuItem fileMenu;
	private System.Windows.Forms.MenuItem openMI;
	private System.Windows.Forms.MenuItem saveMI;
	private System.Windows.Forms.MenuItem exitMI;
	private System.Windows.Forms.MenuItem fileSep2;
	private System.Windows.Forms.MenuItem newMI;
	private System.Windows.Forms.MenuItem fileSep1;
	private System.Windows.Forms.ContextMenu rootNodeMenu;
	private System.Windows.Forms.MenuItem addControllerMI;
	private System.Windows.Forms.PropertyGrid pgrid;
	private System.Windows.Forms.ContextMenu controllerNodeMenu;
	private System.Windows.Forms.MenuItem addTagMI;
	private System.Windows.Forms.MenuItem addTagsMI;
	private System.Windows.Forms.MenuItem addTagsTypedMI;
	private System.Windows.Forms.StatusBar sbar;
	private System.Windows.Forms.StatusBarPanel sbarValue;
	/// <summary>
	/// Stays null until MainForm_Load creates it, which is why sbTimer_Tick checks for null.
	/// </summary>
	private StatusBarUpdater sbarUpdater;
	private System.Windows.Forms.MenuItem consep1;
	private System.Windows.Forms.MenuItem delConMI;
	private System.Windows.Forms.ContextMenu tagNodeMenu;
	private System.Windows.Forms.MenuItem delNodeMI;
	private System.Windows.Forms.ImageList icons;
	private System.Windows.Forms.OpenFileDialog openFD;
	private System.Windows.Forms.SaveFileDialog saveFD;

	private System.ComponentModel.IContainer components;
	private System.Windows.Forms.MenuItem saveasMI;
	private System.Windows.Forms.Panel leftpanel;
	/// <summary>
	/// Suffixes for the default names offered when adding a controller or a tag; they only grow,
	/// one step per prompt, even when the prompt is cancelled.
	/// </summary>
	private int coni = 0, tagi = 0;
	/// <summary>
	/// Null means an untitled project: saveMI_Click then goes through Save As, and updateTB shows
	/// "Untitled".
	/// </summary>
	private String lastfile = null;
	private System.Windows.Forms.ToolBar tbar;
	private System.Windows.Forms.ToolBarButton newConBut;
	private System.Windows.Forms.ToolBarButton newReg;
	private System.Windows.Forms.ToolBarButton newDI;
	private System.Windows.Forms.ToolBarButton newDO;
	private System.Windows.Forms.ToolBarButton newAI;
	private System.Windows.Forms.ToolBarButton newAO;
	private System.Windows.Forms.ToolBarButton newFlag;
	private System.Windows.Forms.ToolBarButton tbSep0;

	/// <summary>
	/// The user settings for this application
	/// </summary>
	private Settings settings;
	/// <summary>
	/// Set by saveMI_Click and work_saveasMI_Click and read after the progress window closes,
	/// because the save itself runs in another method.
	/// </summary>
	private bool lastSaveOK = true;
	private System.Windows.Forms.MenuItem renConMI;
	private System.Windows.Forms.MenuItem RenTagMI;

	/// <summary> signal an unsaved change to the project</summary>
	public bool edited = false;

	/// <summary>set true by the serial number if its a demo version</summary>
	public bool demo = false;

	/// <summary>the max # of controllers limitation from the serial number</summary>
	public int clim = 1;
	private System.Windows.Forms.Panel mainPanel;

	/**<summary>grab a local static handle to ourselves</summary>*/
	public static MainForm mf;


	public static LogForm log = new LogForm();
	/// <summary>
	/// The log file stream and the trace listener writing to it; MainForm_Closed removes the
	/// listener before it closes the stream.
	/// </summary>
	public System.IO.FileStream filelog;
	public System.Diagnostics.TextWriterTraceListener tracer;
	/// <summary>
	/// When false, the form runs without prompts: it hides itself after loading, refuses File menu
	/// actions and writes its progress to the event log.
	/// </summary>
	public static bool interactive = true;
	public static bool ok2run2 = false;
	/// <summary>
	/// Only consulted when interactive is false, where MainForm_Closing cancels every close unless
	/// this is true.
	/// </summary>
	public static bool shouldclose = false;

	/// <summary>
	/// Created in InitializeComponent, so the constructor can only attach handlers and set its
	/// identity after that call.
	/// </summary>
	public NDI.SLIKDA.Interop.SLIKServer slikda;
	/// <summary>
	/// Enabled in the designer code; each tick refreshes the status bar through sbarUpdater.
	/// </summary>
	private System.Windows.Forms.Timer sbTimer;
	/// <summary>
	/// True skips the whole serial check in MainForm_Load, leaving demo false and clim at 1.
	/// </summary>
	public static bool noAuth = false;
	private System.Windows.Forms.MenuItem menuItem1;
	private System.Windows.Forms.MenuItem debugMI;

	/// <summary>
	/// Receives every writeToLog message, and writeDebug messages only while it is visible.
	/// </summary>
	public SolvoLixDebug debugWindow = new SolvoLixDebug();
	private System.Windows.Forms.MenuItem menuItem2;
	private System.Windows.Forms.MenuItem iCCSVMI;
	private System.Windows.Forms.MenuItem eCCSVMI;
	private System.Windows.Forms.SaveFileDialog saveCSV;
	private System.Windows.Forms.OpenFileDialog openCSV;

	/// <summary>
	/// Builds the controls, wires the SLIK server events, sets the server's registration identity
	/// and opens the trace log; the server itself is started later in MainForm_Load.
	/// </summary>
	public MainForm()
	{
		

		//
		// Required for Windows Form Designer support
		//
		InitializeComponent();

		// These subscriptions route client writes, update polls, reads and connection changes to
		// the handlers below.
		slikda.OnWrite+=new NDI.SLIKDA.Interop.SLIKServer.OnWriteEventHandler(this.slikda_OnWrite);
		slikda.OnClientDisconnect+=new NDI.SLIKDA.Interop.SLIKServer.OnClientDisconnectEventHandler(this.slikda_OnClientDisconnect);
		slikda.OnUpdate+=new NDI.SLIKDA.Interop.SLIKServer.OnUpdateEventHandler(this.slikda_OnUpdate);
		slikda.OnClientConnect+=new NDI.SLIKDA.Interop.SLIKServer.OnClientConnectEventHandler(this.slikda_OnClientConnect);
		slikda.OnRead+=new NDI.SLIKDA.Interop.SLIKServer.OnReadEventHandler(this.slikda_OnRead);
		// Registration identity and description of the COM server; these must be in place before
		// StartServer runs in MainForm_Load.
		slikda.AppID = "{CE5ACDB4-6766-4873-9C81-F7B090D66512}";
		slikda.CLSID = "{F61279E0-62E8-4452-808B-B75590083EAC}";
		slikda.VendorName = "Example Automation Ltd";
		slikda.ProgID = "TELBEZO.SolvoLix2.1"; 
		slikda.AppName = "SolvoLix2";
		slikda.Description = "Example OPC Server 2 for Example Automation Controllers";		
		// Passed to the SLIK server as its update rate limit.
		slikda.MaxUpdateRate=10;
		// Text already holds the name and SOFTWARE_VERSION from InitializeComponent; the assembly
		// version is appended in parentheses.
		Text += " (" + Assembly.GetExecutingAssembly().GetName().Version + ")";

		// The static handle is set before any logging so that other code reaching the form through
		// mf finds it.
		mf = this;
		// Create truncates the log of the previous run, so none of its text remains after the new
		// output.
		filelog = new System.IO.FileStream("SOLVOLIX.log", System.IO.FileMode.Create);
		tracer = new System.Diagnostics.TextWriterTraceListener(filelog);
		// With AutoFlush, each Trace.WriteLine reaches the file at once, so the log is complete up
		// to a crash.
		Trace.AutoFlush = true;
		Trace.Listeners.Add(tracer);
		writeToLog("SolvoLix starting...");
	}

	/// <summary>
	/// Reopens the project named in the stored settings. A null or empty name leaves the empty root
	/// from MainForm_Load, and a missing file only shows a warning.
	/// </summary>
	private void loadStartupProject()
	{
		if (settings.lastProject == null)
			return;

		if (settings.lastProject.Length == 0)
			return;

		// Existence is tested first, so openProject only runs for a file that exists.
		System.IO.FileInfo f = new System.IO.FileInfo(settings.lastProject);
		if (f.Exists)
			openProject();
		else
			MessageBox.Show(this, "Warning - could not open the previous project.\nCreating an empty project.", "SolvoLix", MessageBoxButtons.OK);
	}

	/// <summary> 
	/// Clean up any resources being used.
	/// </summary>
	protected override void Dispose( bool disposing )
	{
		if( disposing )
		{
			if(components != null)
				components.Dispose();
		}
		base.Dispose( disposing );
	}

	#region Windows Form Designer generated code
	/// <summary>
	/// Required method for Designer support - do not modify
	/// the contents of this method with the code editor.
	/// </summary>
	private void InitializeComponent()
	{
		this.components = new System.ComponentModel.Container();
		System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
		this.tree = new System.Windows.Forms.TreeView();
		this.icons = new System.Windows.Forms.ImageList(this.components);
		this.mainMenu = new System.Windows.Forms.MainMenu(this.components);
		this.fileMenu = new System.Windows.Forms.MenuItem();
		this.newMI = new System.Windows.Forms.MenuItem();
		this.fileSep1 = new System.Windows.Forms.MenuItem();
		this.openMI = new System.Windows.Forms.MenuItem();
		this.saveMI = new System.Windows.Forms.MenuItem();
		this.saveasMI = new System.Windows.Forms.MenuItem();
		this.menuItem1 = new System.Windows.Forms.MenuItem();
		this.debugMI = new System.Windows.Forms.MenuItem();
		this.fileSep2 = new System.Windows.Forms.MenuItem();
		this.exitMI = new System.Windows.Forms.MenuItem();
		this.rootNodeMenu = new System.Windows.Forms.ContextMenu();
		this.addControllerMI = new System.Windows.Forms.MenuItem();
		this.pgrid = new System.Windows.Forms.PropertyGrid();
		this.controllerNodeMenu = new System.Windows.Forms.ContextMenu();
		this.addTagMI = new System.Windows.Forms.MenuItem();
		this.addTagsMI = new System.Windows.Forms.MenuItem();
		this.addTagsTypedMI = new System.Windows.Forms.MenuItem();
		this.consep1 = new System.Windows.Forms.MenuItem();
		this.renConMI = new System.Windows.Forms.MenuItem();
		this.delConMI = new System.Windows.Forms.MenuItem();
		this.menuItem2 = new System.Windows.Forms.MenuItem();
		this.iCCSVMI = new System.Windows.Forms.MenuItem();
		this.eCCSVMI = new System.Windows.Forms.MenuItem();
		this.sbar = new System.Windows.Forms.StatusBar();
		this.sbarValue = new System.Windows.Forms.StatusBarPanel();
		this.tagNodeMenu = new System.Windows.Forms.ContextMenu();
		this.RenTagMI = new System.Windows.Forms.MenuItem();
		this.delNodeMI = new System.Windows.Forms.MenuItem();
		this.openFD = new System.Windows.Forms.OpenFileDialog();
		this.saveFD = new System.Windows.Forms.SaveFileDialog();
		this.leftpanel = new System.Windows.Forms.Panel();
		this.mainPanel = new System.Windows.Forms.Panel();
		this.slikda = new NDI.SLIKDA.Interop.SLIKServer();
		this.tbar = new System.Windows.Forms.ToolBar();
		this.newConBut = new System.Windows.Forms.ToolBarButton();
		this.tbSep0 = new System.Windows.Forms.ToolBarButton();
		this.newReg = new System.Windows.Forms.ToolBarButton();
		this.newDI = new System.Windows.Forms.ToolBarButton();
		this.newDO = new System.Windows.Forms.ToolBarButton();
		this.newAI = new System.Windows.Forms.ToolBarButton();
		this.newAO = new System.Windows.Forms.ToolBarButton();
		this.newFlag = new System.Windows.Forms.ToolBarButton();
		this.sbTimer = new System.Windows.Forms.Timer(this.components);
		this.saveCSV = new System.Windows.Forms.SaveFileDialog();
		this.openCSV = new System.Windows.Forms.OpenFileDialog();
		((System.ComponentModel.ISupportInitialize)(this.sbarValue)).BeginInit();
		this.leftpanel.SuspendLayout();
		this.mainPanel.SuspendLayout();
		((System.ComponentModel.ISupportInitialize)(this.slikda)).BeginInit();
		this.SuspendLayout();
		// 
		// tree
		// 
		this.tree.Dock = System.Windows.Forms.DockStyle.Fill;
		this.tree.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
		this.tree.HideSelection = false;
		this.tree.ImageIndex = 0;
		this.tree.ImageList = this.icons;
		this.tree.LabelEdit = true;
		this.tree.Location = new System.Drawing.Point(0, 0);
		this.tree.Name = "tree";
		this.tree.SelectedImageIndex = 0;
		this.tree.Size = new System.Drawing.Size(196, 441);
		this.tree.Sorted = true;
		this.tree.TabIndex = 1;
		this.tree.AfterLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.tree_AfterLabelEdit);
		this.tree.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.tree_AfterSelect);
		this.tree.BeforeLabelEdit += new System.Windows.Forms.NodeLabelEditEventHandler(this.tree_BeforeLabelEdit);
		this.tree.KeyDown += new System.Windows.Forms.KeyEventHandler(this.tree_KeyDown);
		this.tree.MouseDown += new System.Windows.Forms.MouseEventHandler(this.tree_MouseDown);
		this.tree.Click += new System.EventHandler(this.tree_Click);
		// 
		// icons
		// 
		this.icons.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("icons.ImageStream")));
		this.icons.TransparentColor = System.Drawing.Color.Transparent;
		this.icons.Images.SetKeyName(0, "");
		this.icons.Images.SetKeyName(1, "");
		this.icons.Images.SetKeyName(2, "");
		this.icons.Images.SetKeyName(3, "");
		this.icons.Images.SetKeyName(4, "");
		this.icons.Images.SetKeyName(5, "");
		this.icons.Images.SetKeyName(6, "");
		this.icons.Images.SetKeyName(7, "");
		// 
		// mainMenu
		// 
		this.mainMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																				 this.fileMenu});
		// 
		// fileMenu
		// 
		this.fileMenu.Index = 0;
		this.fileMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																				 this.newMI,
																				 this.fileSep1,
																				 this.openMI,
																				 this.saveMI,
																				 this.saveasMI,
																				 this.menuItem1,
																				 this.debugMI,
																				 this.fileSep2,
																				 this.exitMI});
		this.fileMenu.Text = "File";
		// 
		// newMI
		// 
		this.newMI.Index = 0;
		this.newMI.Shortcut = System.Windows.Forms.Shortcut.CtrlN;
		this.newMI.Text = "New";
		this.newMI.Click += new System.EventHandler(this.newMI_Click);
		// 
		// fileSep1
		// 
		this.fileSep1.Index = 1;
		this.fileSep1.Text = "-";
		// 
		// openMI
		// 
		this.openMI.Index = 2;
		this.openMI.Shortcut = System.Windows.Forms.Shortcut.CtrlO;
		this.openMI.Text = "Open";
		this.openMI.Click += new System.EventHandler(this.openMI_Click);
		// 
		// saveMI
		// 
		this.saveMI.Index = 3;
		this.saveMI.Shortcut = System.Windows.Forms.Shortcut.CtrlS;
		this.saveMI.Text = "Save";
		this.saveMI.Click += new System.EventHandler(this.saveMI_Click);
		// 
		// saveasMI
		// 
		this.saveasMI.Index = 4;
		this.saveasMI.Text = "Save As...";
		this.saveasMI.Click += new System.EventHandler(this.saveasMI_Click);
		// 
		// menuItem1
		// 
		this.menuItem1.Index = 5;
		this.menuItem1.Text = "-";
		// 
		// debugMI
		// 
		this.debugMI.Index = 6;
		this.debugMI.Text = "Show Debug Window";
		this.debugMI.Click += new System.EventHandler(this.debugMI_Click);
		// 
		// fileSep2
		// 
		this.fileSep2.Index = 7;
		this.fileSep2.Text = "-";
		// 
		// exitMI
		// 
		this.exitMI.Index = 8;
		this.exitMI.Shortcut = System.Windows.Forms.Shortcut.CtrlQ;
		this.exitMI.Text = "Exit";
		this.exitMI.Click += new System.EventHandler(this.exitMI_Click);
		// 
		// rootNodeMenu
		// 
		this.rootNodeMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					 this.addControllerMI});
		// 
		// addControllerMI
		// 
		this.addControllerMI.Index = 0;
		this.addControllerMI.Text = "Add Controller";
		this.addControllerMI.Click += new System.EventHandler(this.addControllerMI_Click);
		// 
		// pgrid
		// 
		this.pgrid.Dock = System.Windows.Forms.DockStyle.Right;
		this.pgrid.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
		this.pgrid.LineColor = System.Drawing.SystemColors.ScrollBar;
		this.pgrid.Location = new System.Drawing.Point(196, 0);
		this.pgrid.Name = "pgrid";
		this.pgrid.Size = new System.Drawing.Size(300, 441);
		this.pgrid.TabIndex = 2;
		this.pgrid.PropertyValueChanged += new System.Windows.Forms.PropertyValueChangedEventHandler(this.pgrid_PropertyValueChanged);
		// 
		// controllerNodeMenu
		// 
		this.controllerNodeMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																							this.addTagMI,
																							this.addTagsMI,
																							this.addTagsTypedMI,
																							this.consep1,
																							this.renConMI,
																							this.delConMI,
																							this.menuItem2,
																							this.iCCSVMI,
																							this.eCCSVMI});
		// 
		// addTagMI
		// 
		this.addTagMI.Index = 0;
		this.addTagMI.Text = "Add Tag";
		this.addTagMI.Click += new System.EventHandler(this.addTagMI_Click);
		// 
		// addTagsMI
		// 
		this.addTagsMI.Index = 1;
		this.addTagsMI.Text = "Add Multiple Register Tags (sequential)";
		this.addTagsMI.Click += new System.EventHandler(this.addTagsMI_Click);
		// 
		// addTagsTypedMI
		// 
		this.addTagsTypedMI.Index = 2;
		this.addTagsTypedMI.Text = "Add Multiple Typed Tags (sequential)";
		this.addTagsTypedMI.Click += new System.EventHandler(this.addTagsTypedMI_Click);
		// 
		// consep1
		// 
		this.consep1.Index = 3;
		this.consep1.Text = "-";
		// 
		// renConMI
		// 
		this.renConMI.Index = 4;
		this.renConMI.Text = "Rename";
		this.renConMI.Click += new System.EventHandler(this.renConMI_Click);
		// 
		// delConMI
		// 
		this.delConMI.Index = 5;
		this.delConMI.Text = "Delete Controller";
		this.delConMI.Click += new System.EventHandler(this.delConMI_Click);
		// 
		// menuItem2
		// 
		this.menuItem2.Index = 6;
		this.menuItem2.Text = "-";
		// 
		// iCCSVMI
		// 
		this.iCCSVMI.Index = 7;
		this.iCCSVMI.Text = "Import CSV";
		this.iCCSVMI.Click += new System.EventHandler(this.iCCSVMI_Click);
		// 
		// eCCSVMI
		// 
		this.eCCSVMI.Index = 8;
		this.eCCSVMI.Text = "Export CSV";
		this.eCCSVMI.Click += new System.EventHandler(this.eCCSVMI_Click);
		// 
		// sbar
		// 
		this.sbar.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
		this.sbar.Location = new System.Drawing.Point(0, 441);
		this.sbar.Name = "sbar";
		this.sbar.Panels.AddRange(new System.Windows.Forms.StatusBarPanel[] {
																				this.sbarValue});
		this.sbar.ShowPanels = true;
		this.sbar.Size = new System.Drawing.Size(520, 24);
		this.sbar.SizingGrip = false;
		this.sbar.TabIndex = 4;
		// 
		// sbarValue
		// 
		this.sbarValue.Alignment = System.Windows.Forms.HorizontalAlignment.Center;
		this.sbarValue.AutoSize = System.Windows.Forms.StatusBarPanelAutoSize.Spring;
		this.sbarValue.MinWidth = 100;
		this.sbarValue.Name = "sbarValue";
		this.sbarValue.Width = 520;
		// 
		// tagNodeMenu
		// 
		this.tagNodeMenu.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
																					this.RenTagMI,
																					this.delNodeMI});
		// 
		// RenTagMI
		// 
		this.RenTagMI.Index = 0;
		this.RenTagMI.Text = "Rename";
		this.RenTagMI.Click += new System.EventHandler(this.RenTagMI_Click);
		// 
		// delNodeMI
		// 
		this.delNodeMI.Index = 1;
		this.delNodeMI.Text = "Delete";
		this.delNodeMI.Click += new System.EventHandler(this.delNodeMI_Click);
		// 
		// openFD
		// 
		this.openFD.DefaultExt = "cop";
		this.openFD.Filter = "SolvoLix files|*.cop";
		// 
		// saveFD
		// 
		this.saveFD.DefaultExt = "cop";
		this.saveFD.Filter = "SolvoLix files|*.cop";
		// 
		// leftpanel
		// 
		this.leftpanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																				 this.mainPanel,
																				 this.tbar});
		this.leftpanel.Dock = System.Windows.Forms.DockStyle.Fill;
		this.leftpanel.Location = new System.Drawing.Point(0, 0);
		this.leftpanel.Name = "leftpanel";
		this.leftpanel.Size = new System.Drawing.Size(520, 441);
		this.leftpanel.TabIndex = 5;
		// 
		// mainPanel
		// 
		this.mainPanel.Controls.AddRange(new System.Windows.Forms.Control[] {
																				this.slikda,
																				this.tree,
																				this.pgrid});
		this.mainPanel.Dock = System.Windows.Forms.DockStyle.Fill;
		this.mainPanel.Location = new System.Drawing.Point(24, 0);
		this.mainPanel.Name = "mainPanel";
		this.mainPanel.Size = new System.Drawing.Size(496, 441);
		this.mainPanel.TabIndex = 7;
		// 
		// slikda
		// 
		this.slikda.Enabled = true;
		this.slikda.Location = new System.Drawing.Point(319, 185);
		this.slikda.Name = "slikda";
		this.slikda.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("slikda.OcxState")));
		this.slikda.Size = new System.Drawing.Size(32, 32);
		this.slikda.TabIndex = 3;
		// 
		// tbar
		// 
		this.tbar.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
		this.tbar.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
																				this.newConBut,
																				this.tbSep0,
																				this.newReg,
																				this.newDI,
																				this.newDO,
																				this.newAI,
																				this.newAO,
																				this.newFlag});
		this.tbar.ButtonSize = new System.Drawing.Size(24, 22);
		this.tbar.Dock = System.Windows.Forms.DockStyle.Left;
		this.tbar.DropDownArrows = true;
		this.tbar.ImageList = this.icons;
		this.tbar.Location = new System.Drawing.Point(0, 0);
		this.tbar.Name = "tbar";
		this.tbar.ShowToolTips = true;
		this.tbar.Size = new System.Drawing.Size(24, 441);
		this.tbar.TabIndex = 6;
		this.tbar.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.tbar_ButtonClick);
		// 
		// newConBut
		// 
		this.newConBut.ImageIndex = 1;
		this.newConBut.Name = "newConBut";
		this.newConBut.ToolTipText = "add a Controller";
		// 
		// tbSep0
		// 
		this.tbSep0.Enabled = false;
		this.tbSep0.Name = "tbSep0";
		// 
		// newReg
		// 
		this.newReg.ImageIndex = 2;
		this.newReg.Name = "newReg";
		this.newReg.ToolTipText = "add a Register tag";
		// 
		// newDI
		// 
		this.newDI.ImageIndex = 3;
		this.newDI.Name = "newDI";
		this.newDI.ToolTipText = "add a Digital Input tag";
		// 
		// newDO
		// 
		this.newDO.ImageIndex = 4;
		this.newDO.Name = "newDO";
		this.newDO.ToolTipText = "add a Digital Output tag";
		// 
		// newAI
		// 
		this.newAI.ImageIndex = 5;
		this.newAI.Name = "newAI";
		this.newAI.ToolTipText = "Add an Analog Input tag";
		// 
		// newAO
		// 
		this.newAO.ImageIndex = 6;
		this.newAO.Name = "newAO";
		this.newAO.ToolTipText = "Add an Analog Output tag";
		// 
		// newFlag
		// 
		this.newFlag.ImageIndex = 7;
		this.newFlag.Name = "newFlag";
		this.newFlag.ToolTipText = "Add a Flag tag";
		// 
		// sbTimer
		// 
		this.sbTimer.Enabled = true;
		this.sbTimer.Tick += new System.EventHandler(this.sbTimer_Tick);
		// 
		// saveCSV
		// 
		this.saveCSV.DefaultExt = "csv";
		this.saveCSV.Filter = "CSV files|*.csv|All files|*.*";
		// 
		// openCSV
		// 
		this.openCSV.DefaultExt = "csv";
		this.openCSV.Filter = "CSV files|*.csv|All files|*.*";
		// 
		// MainForm
		// 
		this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
		this.ClientSize = new System.Drawing.Size(520, 465);
		this.Controls.AddRange(new System.Windows.Forms.Control[] {
																	  this.leftpanel,
																	  this.sbar});
		this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
		this.Menu = this.mainMenu;
		this.Name = "MainForm";
		this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		this.Text = "SolvoLix OPC Server " + SOFTWARE_VERSION;
		this.Closed += new System.EventHandler(this.MainForm_Closed);
		this.Closing += new System.ComponentModel.CancelEventHandler(this.MainForm_Closing);
		this.Load += new System.EventHandler(this.MainForm_Load);
		((System.ComponentModel.ISupportInitialize)(this.sbarValue)).EndInit();
		this.leftpanel.ResumeLayout(false);
		this.leftpanel.PerformLayout();
		this.mainPanel.ResumeLayout(false);
		((System.ComponentModel.ISupportInitialize)(this.slikda)).EndInit();
		this.ResumeLayout(false);

	}
	#endregion

	/// <summary>
	/// Runs the startup sequence: settings and licence, then the tree and status bar, then the
	/// stored project, and only then the COM server, so clients connect to a loaded project.
	/// </summary>
	private void MainForm_Load(object sender, System.EventArgs e)
	{
		settings = new Settings();
		SaviorClass.Savior.Read(settings, @"Software\TELBEZO\SolvoLix");
		// Repeats until the stored serial passes or the user cancels; each failed pass shows the
		// serial dialog, saves what was typed and checks again.
		while (!noAuth)
		{
			// Reset on each pass so a serial typed after a demo serial does not stay in demo mode.
			demo = false;
			bool authorized = true;
			//check if the serial number and the authorization code agree
			if ((settings.serial == null) || (settings.auth == null))
				authorized = false;
			else
			{
				// Uppercased before every comparison, so a serial typed in lower case matches the
				// fixed serials and the hash below.
				settings.serial = settings.serial.ToUpper();
				// Only 14-character serials are examined; any other length fails the check.
				if (settings.serial.Length == 14)
				{
					// Two fixed serials skip the hash: the first grants 10 controllers, the second
					// keeps authorized true but sets demo mode with 1 controller.
					if (settings.serial.Equals("OPC-D0-YIELD-0"))
					{
						authorized = true;
						clim = 10;
					}
					else if (settings.serial.Equals("OPC-D0-00000-0"))
					{
						demo = true;
						clim = 1;
					}
					else
					{
						// The hash of the serial must equal the stored auth code, ignoring case;
						// clim is still set below even when they differ.
						String hashresult = Util.Flavor.getHash(settings.serial);
						authorized = hashresult.Equals(settings.auth, StringComparison.OrdinalIgnoreCase);

		
						// The fifth character selects the controller limit: '0' gives 1, 'A' 5,
						// '1' 10, 'B' 25, '2' 100 and '3' 500. For example, a serial with 'B'
						// there and a matching code allows 25 controllers. Any other character
						// fails the check.
						switch(settings.serial[4])
						{
							case '0':
								clim = 1;
								break;
							case 'A':
								clim = 5;
								break;
							case '1':
								clim = 10;
								break;
							case 'B':
								clim = 25;
								break;
							case '2':
								clim = 100;
								break;
							case '3':
								clim = 500;
								break;
							default:
								authorized = false;
								clim = 1;
								break;
						}
					}
				}
				else
					authorized = false;
			}

			// A passing serial leaves the loop with demo and clim as set above.
			if (authorized)
				break;

			//ok so show the serial dialog
			SerialForm sf = new SerialForm();
			// The dialog is filled with the value from Util.Flavor.getVSN() and the stored serial
			// and code, with empty text in place of nulls.
			sf.midTB.Text = Util.Flavor.getVSN();
			sf.serTB.Text = settings.serial == null ? "" : settings.serial;
			sf.authTB.Text = settings.auth == null ? "" : settings.auth;
			DialogResult r = sf.ShowDialog();
			// OK stores and saves the new values and the loop checks them again; any other result
			// ends the process at once.
			if (r.Equals(DialogResult.OK))
			{
				settings.serial  = sf.serTB.Text;
				settings.auth    = sf.authTB.Text;
				SaviorClass.Savior.Save(settings, @"Software\TELBEZO\SolvoLix");
			}	//and loop
			else
				java.lang.System.exit(0); //exit
		}

		// Written on every start, whether or not the form is interactive.
		EventLog.WriteEntry("SOLVOLIX", "SolvoLix v" + Assembly.GetExecutingAssembly().GetName().Version + " starting.");
		


		// The root goes into the tree before loadStartupProject, which clears the tree and adds
		// the loaded root in its place.
		tree.Nodes.Add(root);
		// The updater is created only once the tree holds its root, since the timer starts using
		// it from here on.
		sbarUpdater = new StatusBarUpdater(tree, sbarValue);
		tree.SelectedNode = root;
		// Loading happens before updateTB(false), so the title shows the loaded file name and a
		// clean edited flag.
		loadStartupProject();
		tree.Focus();
		updateTB(false);		
		if (!interactive)
			BeginInvoke(new MethodInvoker(Hide)); // once shown: Visible = false during Load is undone by the show

		if (!interactive)
			EventLog.WriteEntry("SOLVOLIX", "Enabling COM Server");
		// The server starts after the project is in the tree; in non-interactive mode the tag
		// count that follows is written to the event log.
		slikda.StartServer();

		if (!interactive)
		{
			NDI.SLIKDA.Interop.ISLIKTags tags = slikda.SLIKTags;
			EventLog.WriteEntry("SOLVOLIX", "COM Server enabled and started. " + tags.Count + " tag(s) published.");
		}
	}

	/// <summary>
	/// Decides whether the window may close. In non-interactive mode it refuses unless shouldclose
	/// is set. Otherwise it offers to save unsaved changes and then asks for a final confirmation,
	/// which demo mode skips.
	/// </summary>
	private void MainForm_Closing(object sender, System.ComponentModel.CancelEventArgs e)
	{
		// No dialogs may appear when non-interactive, so the decision rests on shouldclose alone.
		if (!interactive)
		{
			if (shouldclose)
				return;

			e.Cancel = true;
			return;
		}//don't query the user

		DialogResult r;
		if (edited)
		{
			// Demo mode gets only Yes and No, so a demo user cannot cancel the close from this
			// prompt.
			r = MessageBox.Show(this, lastfile != null ? "Save changes to\n" + lastfile : "Save changes?",
				"SolvoLix", (demo) ? MessageBoxButtons.YesNo : MessageBoxButtons.YesNoCancel);
			if (r.Equals(DialogResult.Cancel))
			{
				e.Cancel = true;
				return;
			}
			else if (r.Equals(DialogResult.Yes))
			{
				// Passing lastfile as the sender makes saveasMI_Click fill in the dialog's file
				// name. A successful save goes through setFile, whose updateTB(false) clears
				// edited.
				saveasMI_Click(lastfile, null);
				if (edited) //ok - if still edited, cancel the close
				{
					// In demo mode an unsaved project still closes, after a warning; otherwise the
					// close is cancelled so the changes stay.
					if (demo)
					{
						MessageBox.Show(this, "Warning - exiting demo mode with unsaved changed",
							"SolvoLix", MessageBoxButtons.OK);
						return;
					}

					e.Cancel = true;
					return;
				}
			} //otherwise the data is not saved, so continue shutdown
		}

		// Demo mode closes without the final confirmation.
		if (demo) return;

		r=MessageBox.Show(this,
			"Are you sure you want to close SolvoLix and disconnect all clients?",
			"SolvoLix", MessageBoxButtons.YesNo);
		if (r.Equals(DialogResult.No))
			e.Cancel = true;
	}

	/// <summary>
	/// Shows a top-most "please wait" window, deletes every controller under the root, and either
	/// closes the window or returns it still open so the caller can close it after more shutdown
	/// work.
	/// </summary>
	private Form shutdownAlertandDelete(bool close)
	{
		Form alert = new Form();
		Label label1 = new Label();

		alert.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
		alert.Size = new System.Drawing.Size(600,60);
		alert.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
		label1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((System.Byte)(0)));
		label1.Text = "Shutting down controller connections" + ((char)0x2026) + ".please wait. This could take a few minutes to complete...";
		label1.Height = 80;
		label1.Width = 600;
		label1.Visible = true;
		label1.Enabled = true;
		alert.Controls.Add(label1);
		label1.Refresh();
		alert.Text = "SolvoLix";
		alert.TopMost = true;
		label1.Show();
		alert.Show();
		alert.Refresh();
		// DoEvents lets the window paint before root.delete() holds the UI thread.
		Application.DoEvents();

		// The root node stays in place; only what it holds is deleted.
		root.delete();
		if (close)
			alert.Close();
		return alert;
	}


	/// <summary>
	/// Saves the settings, closes the log, and then tears down controllers, client connections and
	/// BinaryConnection behind the wait window.
	/// </summary>
	private void MainForm_Closed(object sender, System.EventArgs e)
	{
		// An empty string is stored for an untitled project, which loadStartupProject treats as
		// "nothing to open".
		settings.lastProject = lastfile != null ? lastfile : "";
		SaviorClass.Savior.Save(settings, @"Software\TELBEZO\SolvoLix");

		tracer.Flush();
		// The listener goes before its stream closes, so what the shutdown below still logs (a
		// client's disconnect) is not written to a closed file.
		Trace.Listeners.Remove(tracer);
		filelog.Close();
		sbTimer.Enabled = false;

		// False keeps the wait window open through the disconnect and shutdown calls below.
		Form alert = shutdownAlertandDelete(false);

		// Clients are asked to disconnect only after the controllers have been deleted.
		slikda.RequestDisconnect("Shutdown");
		BinaryConnection.shutdown();

		alert.Close();
	}

	/// <summary>
	/// In non-interactive mode the message is skipped, and the Close call goes through
	/// MainForm_Closing, which cancels it unless shouldclose is true.
	/// </summary>
	public virtual void demoShutdown()
	{
		if (interactive)
			MessageBox.Show(this,
				"This copy of SolvoLix was running as a demo and will now exit.",
				"SolvoLix");
		
		Close();
	}



	private void tree_Click(object sender, System.EventArgs e)
	{
	
	}

	/// <summary>
	/// Right-click opens the context menu that matches the type of the selected node.
	/// </summary>
	private void tree_MouseDown(object sender, System.Windows.Forms.MouseEventArgs e)
	{
		if (e.Button.Equals(MouseButtons.Right))
		{
			// The menu follows the node already selected, not the node under the pointer.
			TreeNode n = tree.SelectedNode;
			if (n == null) //shouldn't happen
				return;
		
			if (n is OPCRootNode)
				rootNodeMenu.Show(tree, new Point(e.X, e.Y));
			else if (n is OPCControllerNode)
				controllerNodeMenu.Show(tree, new Point(e.X, e.Y));
			else if (n is OPCTagNode)
				tagNodeMenu.Show(tree, new Point(e.X, e.Y));
		}
	}

	/// <summary>
	/// Asks for confirmation and then calls Close, so MainForm_Closing runs its own prompts as
	/// well.
	/// </summary>
	private void exitMI_Click(object sender, System.EventArgs e)
	{
		DialogResult res=MessageBox.Show(this,
			"Are you sure you want to close SolvoLix and disconnect all clients?",
			"SolvoLix", MessageBoxButtons.YesNo);
		if (res.Equals(DialogResult.Yes))
			Close();
	}

	/// <summary>
	/// Shows the selected node's property table in the grid; every node in the tree is taken to be
	/// a PropertyTreeNode.
	/// </summary>
	private void tree_AfterSelect(object sender, System.Windows.Forms.TreeViewEventArgs e)
	{
		TreeNode n = tree.SelectedNode;
		PropertyTreeNode pt = (PropertyTreeNode) n;
		pgrid.SelectedObject = pt.ptbl;



		// The tag buttons are hidden while the root is selected because tags can only be added
		// under a controller.
		newReg.Visible = !((n is OPCRootNode));
		newDI.Visible = !((n is OPCRootNode));
		newDO.Visible = !((n is OPCRootNode));
		newAI.Visible = !((n is OPCRootNode));
		newAO.Visible = !((n is OPCRootNode));
		newFlag.Visible = !((n is OPCRootNode));
	}

	/// <summary>
	/// Adds a controller under the root, whatever is selected, unless the licence limit is reached.
	/// </summary>
	private void addControllerMI_Click(object sender, System.EventArgs e)
	{
		TreeNode n=tree.SelectedNode;
		if (n==null)
			n=root;
		if (!(n is OPCRootNode))
			n=root;

		// With clim 5, a sixth controller is refused once five exist.
		if (root.Nodes.Count >= clim) //check for too many controllers
		{
			MessageBox.Show(this, "This copy of SolvoLix is authorized for (at most) " + clim + " controllers.\nTherefore, a new controller will not be created.",
				"SolvoLix");
			return;
		}

		//Ask for a name, check if valid - if not, insist
		bool illegal=true;
		String name="", s;
		OPCControllerNode cn;
		while (illegal)
		{
			// Each pass offers a fresh default name; an empty answer (InputBox returns "" on
			// Cancel) aborts, and a name already used by a sibling asks again.
			s="New Controller "+ coni++;
			name=Microsoft.VisualBasic.Interaction.InputBox("Controller Name?", "SolvoLix", s, -1, -1);
			if (name.Length==0)
				return; //cancelled
			if (root.checkLegalSiblingName(name))
				illegal=false;
		}

		// The new node is selected, so tree_AfterSelect shows its properties.
		cn=new OPCControllerNode(name);
		root.Nodes.Add(cn);

		tree.SelectedNode=cn;

		updateTB(true);
	}

	/// <summary>
	/// Adds one tag under the selected controller, or under the parent controller of a selected
	/// tag. The menu passes real EventArgs, while tbar_ButtonClick passes null EventArgs and a
	/// java.lang.Integer type code as the sender.
	/// </summary>
	private void addTagMI_Click(object sender, System.EventArgs e)
	{
		TreeNode n=tree.SelectedNode;
		if (n==null)
			return;

		if (n is OPCRootNode) //can't add tags to the root node
			return;

		//if the current node is a tag node, add a tag to the parent controller node
		if (n is OPCTagNode) 
			n=n.Parent;

		if (!(n is OPCControllerNode))
			return;

		OPCControllerNode cn = (OPCControllerNode) n;

		//Ask for a name, check if valid - if not, insist
		bool illegal=true;
		String name="", s;
		OPCTagNode tn;
		while (illegal)
		{
			s="New Tag "+ tagi++;
			name=Microsoft.VisualBasic.Interaction.InputBox("Tag Name?", "SolvoLix", s, -1, -1);
			if (name.Length==0)
				return; //cancelled
			if (cn.checkLegalSiblingName(name))
				illegal=false;
		}

		tn=new OPCTagNode(name);
		n.Nodes.Add(tn);
		// Menu calls always create an Analog tag; toolbar calls take their type from the sender.
		if (e!=null)
			tn.init(Util.TagEnum.Analog); //called from the menu
		else
		{
			// The integer from tbar_ButtonClick is cast straight to Util.TagEnum, so the codes 0
			// to 5 there must match that enum's values.
			java.lang.Integer iobj=(java.lang.Integer)sender;
			tn.init((Util.TagEnum) iobj.intValue());
		}
		tree.SelectedNode=tn;

		updateTB(true);
	}

	/// <summary>
	/// Adds register tags named by their numbers for a range typed as start-end; numbers already in
	/// use under the controller are skipped.
	/// </summary>
	private void addTagsMI_Click(object sender, System.EventArgs e)
	{
		TreeNode n=tree.SelectedNode;
		if (n==null)
			return;

		if (n is OPCRootNode) //can't add tags to the root node
			return;

		//if the current node is a tag node, add a tag to the parent controller node
		if (n is OPCTagNode) 
			n=n.Parent;

		if (!(n is OPCControllerNode))
			return;

		OPCControllerNode cn = (OPCControllerNode) n;

		//ok - ask for a range
		String range = Microsoft.VisualBasic.Interaction.InputBox("Enter a range in the form of:\n     start-end","SolvoLix", "");
		if (range.Length == 0) return;  //cancell
		// A hyphen at position 0 is refused, so "-5" fails here; "10-15" gives sep 2, start 10,
		// end 15 and adds tags "10" to "15".
		int sep=range.IndexOf("-");
		if (sep <= 0)
		{
			MessageBox.Show(this,"A hyphenated range of register numbers is required.");
			return;
		}

		int start = 0;
		int end = 0;
		//parse the range
		bool res1, res2;
		res1 = int.TryParse(range.Substring(0,sep), out start);
		res2 = int.TryParse(range.Substring(sep+1), out end);
		if (!(res1 && res2))
		{
			MessageBox.Show(this, "A hyphenated range of register numbers is required.");
			return;
		}
		// Zero and negative bounds are refused, for example "3--4", whose end parses as -4.
		if ((start <= 0) || (end <=0))
		{
			MessageBox.Show(this, "A hyphenated range of register numbers is required.");
			return;
		}
		// The difference between end and start may be at most 100, so "1-101" passes; if end is
		// below start, the loop adds nothing.
		if (end-start > 100)
		{
			MessageBox.Show(this, "Only 100 registers can be added at a time.");
			return;
		}

		// Names are checked one by one, so existing registers stay as they are and only the
		// missing ones are added.
		for (int i=start; i<=end; i++)
			if (cn.checkLegalSiblingName(i+""))
				addRegisterNode(n, i+"");

		updateTB(true);
	}

	/// <summary>
	/// Adds typed tags for input such as "din/1-8". The type word picks a Util.TagEnum, and each
	/// tag is named by that type's name followed by its number.
	/// </summary>
	private void addTagsTypedMI_Click(object sender, System.EventArgs e)
	{
		//get the current node
		TreeNode n=tree.SelectedNode;
		if (n==null)	//nothing selected
			return;

		if (n is OPCRootNode) //can't add tags to the root node
			return;

		//if the current node is a tag node, add a tag to the parent controller node
		if (n is OPCTagNode) 
			n=n.Parent;

		if (!(n is OPCControllerNode))
			return;

		OPCControllerNode cn = (OPCControllerNode) n;

		//ok - ask for a type and a range
		String range = Microsoft.VisualBasic.Interaction.InputBox("Enter a range in the form of:\n     type/start-end\n\n(where 'type' is din or dout or ain or aout or flag)","SolvoLix", "");
		if (range.Length == 0) return;  //cancell
		// A slash at position 0 (no type word) is refused.
		int slash=range.IndexOf("/");
		if (slash <= 0)
		{
			MessageBox.Show(this,"A type (din, dout, ain, aout, flag) followed by a slash ('/') is required .");
			return;
		}
		String type=range.Substring(0, slash);
		// An unknown type word maps to UNDEF and is refused.
		Util.TagEnum enumtype = Util.TagEnumUtils.getTypeByName(type);
		if (enumtype == Util.TagEnum.UNDEF)
		{
			MessageBox.Show(this, "A valid type (din, dout, ain, aout, flag) is required .");
			return;
		}
		range = range.Substring(slash + 1);
		int sep=range.IndexOf("-");
		if (sep <= 0)
		{
			MessageBox.Show(this,"A hyphenated range is required.");
			return;
		}
		//parse the range
		int start = 0;
		int end = 0;
		bool res1, res2;
		res1 = int.TryParse(range.Substring(0,sep), out start);
		res2 = int.TryParse(range.Substring(sep+1), out end);
		if (!(res1 && res2))
		{
			MessageBox.Show(this,"A hyphenated range is required.");
			return;
		}
		if ((start <= 0) || (end <=0))
		{
			MessageBox.Show(this,"A hyphenated valid range is required.");
			return;
		}
		// Here the difference may be at most 32, so up to 33 tags are added.
		if (end-start > 32)
		{
			MessageBox.Show(this, "Only 32 tags can be added at a time.");
			return;
		}
		// The name is checked with the type prefix, the same name addTypedNode builds from its
		// number.
		for (int i=start; i<=end; i++)
			if (cn.checkLegalSiblingName(Util.TagEnumUtils.getNameByType(enumtype)+i))
				addTypedNode(enumtype, n, i+"");

		updateTB(true);
	}

	/// <summary>
	/// The node is added to the tree before init is called on it.
	/// </summary>
	private void addRegisterNode(TreeNode tn, String n)
	{
		OPCTagNode tag = new OPCTagNode(n);
		tn.Nodes.Add(tag);
		tag.init(Util.TagEnum.Analog);
	}

	/// <summary>
	/// The tag's name is the type's name followed by n, for example the name of din followed by
	/// "3".
	/// </summary>
	private void addTypedNode(Util.TagEnum type, TreeNode tn, String n)
	{
		OPCTagNode tag = new OPCTagNode(Util.TagEnumUtils.getNameByType(type)+n);
		tn.Nodes.Add(tag);
		tag.init(type);
	}

	/// <summary>
	/// Reports success for every requested tag without supplying values.
	/// </summary>
	private void slikda_OnRead(object sender, NDI.SLIKDA.Interop.SLIKServer.OnReadEventArgs eventArgs)
	{
		//this is an abandoned function - there should be no ocurrances of 'read'. The value of the
		//tag can't even be got....
		for(int i=0;i<eventArgs.Count;i++)
			eventArgs.Errors[i] = OPCDAErrorsEnum.ERROR_OK;

		eventArgs.Result = 0; //OPCDAErrorsEnum.ERROR_OK;
	}

	/// <summary>
	/// Serves a client write: each value is converted to its node's data type and handed to
	/// writeValue, and the result is recorded in Errors per tag. The call as a whole always reports
	/// success in Result.
	/// </summary>
	private void slikda_OnWrite(object sender, NDI.SLIKDA.Interop.SLIKServer.OnWriteEventArgs eventArgs)
	{
		for(int i=0;i<eventArgs.Count;i++)
		{
			ISLIKTag tag=(ISLIKTag)eventArgs.Tags[i];
			object val=((object[])eventArgs.Values)[i];

			// UserData links the SLIK tag to its tree node. A tag with no node is marked with
			// bad quality (0) and the "unknown error" code.
			OPCTagNode tn=(OPCTagNode)tag.UserData;
			if (tn == null)	
			{
				tag.SetVQT(DefaultValues.SetVQT_Value, (short)0/*OPCDA_QUALITY.OPC_QUALITY_BAD*/, DefaultValues.SetVQT_Timestamp);
				eventArgs.Errors[i] = unchecked((NDI.SLIKDA.Interop.OPCDAErrorsEnum)(-2147467259)); //Unknown error
				continue;
			}

			object actual=null;
			eventArgs.Errors[i] = unchecked((NDI.SLIKDA.Interop.OPCDAErrorsEnum)(-2147467259)); //Unknown error until written

			// The client value is converted to the node's data type. A conversion that fails (a
			// value of another type, text that is no number, or a number out of range) skips this
			// tag without calling writeValue, leaving Errors[i] the unknown error.
			switch(tn.data)
			{
				case Util.TagDataEnum.single:
					try
					{
						float f = Convert.ToSingle(val);
						actual = f;
						writeDebug("OnWrite INFO: writing value " + f + " for tag " + tag.Name);
					}
					catch(Exception)
					{
						if (val == null)
							writeDebug("OnWrite ERROR: NULL value for tag " + tag.Name);
						else
							writeDebug("OnWrite ERROR: Unknown value type for tag " + tag.Name + " type = " + val.GetType());
						continue;
					}
					break;
				case Util.TagDataEnum.real:
					try
					{
						double d = Convert.ToDouble(val);
						actual = d;
						writeDebug("OnWrite INFO: writing value " + d + " for tag " + tag.Name);
					}
					catch(Exception)
					{
						if (val == null)
							writeDebug("OnWrite ERROR: NULL value for tag " + tag.Name);
						else
							writeDebug("OnWrite ERROR: Unknown value type for tag " + tag.Name + " type = " + val.GetType());
						continue;
					}
					break;
				case Util.TagDataEnum.Text:
					try
					{
						// Convert.ToString returns an empty string for null, so a null value
						// written to a Text tag goes through as "" instead of reaching the catch.
						String s = Convert.ToString(val);
						actual = s;
						writeDebug("OnWrite INFO: writing value " + s + " for tag " + tag.Name);
					}
					catch(InvalidCastException)
					{
						if (val == null)
							writeDebug("OnWrite ERROR: NULL value for tag " + tag.Name);
						else
							writeDebug("OnWrite ERROR: Unknown value type for tag " + tag.Name + " type = " + val.GetType());
						continue;
					}
					break;
				// Integer tags and any data type not listed take the Convert.ToInt32 path, which
				// throws for text that is no number or a value beyond the int range.
				case Util.TagDataEnum.integer:
				default: //shouldn't happen - but what the hell
					try
					{
						int f = Convert.ToInt32(val);
						actual = f;
						writeDebug("OnWrite INFO: writing value " + f + " for tag " + tag.Name);
					}
					catch(Exception)
					{
						if (val == null)
							writeDebug("OnWrite ERROR: NULL value for tag " + tag.Name);
						else
							writeDebug("OnWrite ERROR: Unknown value type for tag " + tag.Name + " type = " + val.GetType());
						continue;
					}
					break;

			}

			// Errors[i] becomes OK only when writeValue returns true.
			bool result = tn.writeValue(actual);
			//if there was a problem, set error to Unknown error
			eventArgs.Errors[i] = result == false ? unchecked((NDI.SLIKDA.Interop.OPCDAErrorsEnum)(-2147467259)) : OPCDAErrorsEnum.ERROR_OK; //Unknown error : success

		}
		eventArgs.Result = 0; //OPCDAErrorsEnum.ERROR_OK;
	}

	/// <summary>
	/// Answers the server's update request by copying each node's current value, status and
	/// timestamp into its SLIK tag.
	/// </summary>
	private void slikda_OnUpdate(object sender, NDI.SLIKDA.Interop.SLIKServer.OnUpdateEventArgs eventArgs)
	{
		int n = eventArgs.Tags.Count;
 
		for(int i=0;i<n;i++)
		{
			ISLIKTag tag = (ISLIKTag)eventArgs.Tags[i];
			OPCTagNode tn = (OPCTagNode)tag.UserData;
			if (tn == null)	
			{
				tag.SetVQT(DefaultValues.SetVQT_Value, (short)0/*OPCDA_QUALITY.OPC_QUALITY_BAD*/, DefaultValues.SetVQT_Timestamp);
				continue;
			}//bad value

			switch(tn.data)
			{
				case Util.TagDataEnum.single:
					// Numeric values go through the node's scaledValue; text goes out unchanged.
					tag.SetVQT(tn.scaledValue(tn.f_value), tn.status, tn.stamp);
					break;
				case Util.TagDataEnum.real:
					tag.SetVQT(tn.scaledValue(tn.d_value), tn.status, tn.stamp);
					break;
				case Util.TagDataEnum.Text:
					tag.SetVQT(tn.s_value, tn.status, tn.stamp);
					break;
				case Util.TagDataEnum.integer:
				default: //shouldn't happen - but what the hell
					tag.SetVQT(tn.scaledValue(tn.i_value), tn.status, tn.stamp);
					break;

			}
		}		
	}

	/// <summary>
	/// Cancelling here keeps the root's label fixed; controller and tag labels stay editable.
	/// </summary>
	private void tree_BeforeLabelEdit(object sender, System.Windows.Forms.NodeLabelEditEventArgs e)
	{
		//can't change the label of the root node!
		TreeNode r = e.Node;
		if (r is OPCRootNode)
			e.CancelEdit = true;
	
	}

	/// <summary>
	/// Checks an edited label and applies it to the node. A blank name, or a name already used
	/// among the node's siblings, cancels the edit.
	/// </summary>
	private void tree_AfterLabelEdit(object sender, System.Windows.Forms.NodeLabelEditEventArgs e)
	{
		TreeNode r = e.Node;
		String label = e.Label;
		// WinForms gives a null label when the edit ended without a change, so there is nothing to
		// do.
		if (label == null)
			return;

		if (label.Trim().Length == 0)
		{
			MessageBox.Show(this, "Invalid Name - name must contain at least one non-space character.","SolvoLix");
			e.CancelEdit = true;
			return;
		}

		// Controllers are compared with the root's children and tags with their controller's
		// children.
		if (r is OPCControllerNode)
		{
			if (root.checkLegalSiblingName(label) == false)
			{
				e.CancelEdit = true;
				return;
			}
		}
		else if (r is OPCTagNode)
		{	//edit a tag node
			OPCControllerNode cn = (OPCControllerNode)r.Parent;
			if (cn.checkLegalSiblingName(label) == false)
			{
				e.CancelEdit = true;
				return;
			}
				
		}
		// the nodes' own renames re-publish their OPC tags under the new name
		if (r is OPCControllerNode)
			((OPCControllerNode)r).set_Text(label);
		else if (r is OPCTagNode)
			((OPCTagNode)r).set_Text(label);
		//ok update the property grid as well
		PropertyTreeNode t = (PropertyTreeNode) r;
		pgrid.SelectedObject = t.ptbl; //update the name
		updateTB(true);
	}

	/// <summary>
	/// Clears the project without asking, used when an opened project has more controllers than
	/// clim allows.
	/// </summary>
	private void newProject()
	{	//create a progress window
		ProgressWindow pw = new ProgressWindow("New project", interactive);
		ThreadPool.QueueUserWorkItem(new WaitCallback(work_newMI_Click), pw);
		pw.ShowDialog();
		setFile(null);	

	}

	/// <summary>
	/// Clears all controllers after a confirmation and leaves the project untitled.
	/// </summary>
	private void newMI_Click(object sender, System.EventArgs e)
	{
		if (!interactive) return; //no command line options

		DialogResult res=MessageBox.Show(this,
			"Are you sure you want to clear all tags?",
			"SolvoLix", MessageBoxButtons.YesNo);
		if (res.Equals(DialogResult.Yes))
		{	//create a progress window
			ProgressWindow pw = new ProgressWindow("New project", interactive);
			ThreadPool.QueueUserWorkItem(new WaitCallback(work_newMI_Click), pw);
			pw.ShowDialog();
			setFile(null);	
		}
	}

	public delegate void work_newMI_ClickHandler(Object status);

	/// <summary>
	/// The progress work for a new project: it deletes every controller and then selects the root
	/// and shows its properties.
	/// </summary>
	private void work_newMI_Click(Object status)
	{
		// The call arrives on a thread-pool thread and re-enters itself on the UI thread through
		// Invoke, so all tree changes happen on that thread.
		if (this.InvokeRequired)
			this.Invoke(new work_newMI_ClickHandler(this.work_newMI_Click), new Object[] {status});
		else
		{
			IProgressCallback i = (IProgressCallback)status;
			try
			{
				i.Begin(0, 2);

				//delete all tags
				i.SetText("Clearing controllers...");
				i.StepTo(0);
				// True closes the wait window as soon as the deletion ends.
				shutdownAlertandDelete(true);
				i.StepTo(1);
				tree.SelectedNode = root;
				pgrid.SelectedObject= root.ptbl;

			}
			catch (System.Threading.ThreadAbortException) { }
			catch (System.Threading.ThreadInterruptedException) { }	//fall through
			finally{i.End();}
		}
	}

	/// <summary>
	/// Deletes the selected controller with its tags after confirmation and selects the root.
	/// </summary>
	private void delConMI_Click(object sender, System.EventArgs e)
	{
		TreeNode n=tree.SelectedNode;
		if (n==null)
			return;
		if (!(n is OPCControllerNode))
			return;

		DialogResult res=MessageBox.Show(this,
			"Are you sure you want to delete this controller and all defined tags?",
			"SolvoLix", MessageBoxButtons.YesNo);
		if (res.Equals(DialogResult.Yes))
		{	
			OPCControllerNode cn=(OPCControllerNode) n;
			cn.delete();
			tree.SelectedNode=root;

			updateTB(true);
		}
	}

	/// <summary>
	/// Deletes the selected tag after confirmation; the Delete key reaches here through
	/// tree_KeyDown.
	/// </summary>
	private void delNodeMI_Click(object sender, System.EventArgs e)
	{
		TreeNode n=tree.SelectedNode;
		if (n==null)
			return;
		if (!(n is OPCTagNode))
			return;

		DialogResult res=MessageBox.Show(this,
			"Are you sure you want to delete this tag?",
			"SolvoLix", MessageBoxButtons.YesNo);
		if (res.Equals(DialogResult.Yes))
		{	
			OPCTagNode tn=(OPCTagNode) n;
			tn.delete();

			updateTB(true);
		}
	}

	/// <summary>
	/// Sets the project file and redraws the title with a clean edited flag, so each caller that
	/// sets a file also clears edited.
	/// </summary>
	private void setFile(String name)
	{
		lastfile = name;
		updateTB(false);
	}

	/// <summary>
	/// Stores the edited flag and rebuilds the title bar as the base title, " - ", then the file
	/// name or "Untitled", with "*" added while edited.
	/// </summary>
	private void updateTB(bool edited)
	{
		this.edited = edited;
		//update the title bar
		String s=Text;
		int dashpos=s.IndexOf("-");
		if (lastfile==null)
		{
			// The text from one character before the hyphen is dropped, removing the space as
			// well: "App - a.cop*" becomes "App" and then "App - Untitled".
			if (dashpos >=0)
				s=s.Substring(0, dashpos-1);
			s+=" - Untitled"+(edited ? "*" : "");
			Text=s;
		}
		else
		{
			// With a hyphen, everything after " - " is replaced: for "App - Untitled*" the hyphen
			// is at 4, Substring(0, 6) keeps "App - ", and "a.cop" is appended.
			if (dashpos<0)
				s+=" - ";
			else
				s=s.Substring(0, dashpos+2);
			s+=lastfile+(edited?"*":"");
			Text=s;
		}
	}


	/// <summary>
	/// Opens a project file chosen by the user. Clients are disconnected first, then the work
	/// method replaces root, and this method puts the new root into the tree.
	/// </summary>
	private void openMI_Click(object sender, System.EventArgs e)
	{
		if (!interactive) return; //no command line options
		DialogResult res=MessageBox.Show(this,
			"Are you sure you want to close the project and disconnect all clients?",
			"SolvoLix", MessageBoxButtons.YesNo);
		if (res.Equals(DialogResult.No))
			return;

		// Clients are disconnected before the file dialog, so cancelling the dialog still leaves
		// them disconnected while the current project is kept.
		slikda.RequestDisconnect("New Project Open");

        
            // The work method reads openFD.FileName, so the dialog has to have returned OK before
            // it is queued.
            DialogResult r=openFD.ShowDialog(this);
            if (!r.Equals(DialogResult.OK))
                return;

			//create a progress window
			ProgressWindow pw=new ProgressWindow("Opening OPC project", interactive);
			ThreadPool.QueueUserWorkItem(new WaitCallback(work_openMI_Click), pw);
			pw.ShowDialog();



		bool fail = false;

		// A null root is taken as a failed load and replaced by an empty one, with the title set
		// to untitled.
		if (root == null) 
		{
			fail = true;
			root = new OPCRootNode();
			MessageBox.Show(this, "Warning - could not open the project.\nCreating" +
				" an empty project.", "SolvoLix", MessageBoxButtons.OK);
		}
		tree.Nodes.Add(root);
		tree.SelectedNode = root;
		tree.ExpandAll();
		pgrid.SelectedObject = root.ptbl;
		if (fail)
			setFile(null);
		else
			setFile(openFD.FileName);
		// A project with more controllers than clim allows is cleared again by newProject.
		edited=false;
		
		//check for too many controllers - if so then close everything
		if (root.Nodes.Count > clim)
		{
			if (interactive)
				MessageBox.Show(this, "This copy of SolvoLix is authorized for " + clim + " controllers.\nThe project contains too many controllers and will be closed.",
					"SolvoLix");
			newProject();
		}
	}

	public delegate void work_openMI_ClickHandler(Object status);

	/// <summary>
	/// The progress work for opening: it deletes every controller, clears the tree and deserializes
	/// the chosen file into root, leaving the tree empty for openMI_Click to fill.
	/// </summary>
	private void work_openMI_Click(Object status)
	{
		if (this.InvokeRequired)
			this.Invoke(new work_openMI_ClickHandler(this.work_openMI_Click), new Object[] {status});
		else
		{
			IProgressCallback i = (IProgressCallback)status;
			try
			{
				i.Begin(0, 4);
				//delete all existing tags
				i.SetText("Clearing controllers...");
				i.StepTo(0);
				shutdownAlertandDelete(true);
				i.StepTo(1);
				// Clearing the tree also removes the old root node, so only the new root is shown
				// afterwards.
				tree.Nodes.Clear();
				i.StepTo(2);
				i.SetText("Opening OPC project...");
				// root may come back null here; openMI_Click checks for that after the progress
				// window.
				root = OPCRootNode.deserialize(openFD.FileName);
				i.StepTo(3);

			}
			catch (System.Threading.ThreadAbortException) { }
			catch (System.Threading.ThreadInterruptedException) { }	//fall through
			finally{i.End();}
		}
	}

	/// <summary>
	/// Loads settings.lastProject at startup, with a progress window when interactive and directly
	/// on the UI thread otherwise, then does the same checks as openMI_Click.
	/// </summary>
	private void openProject()
	{
		if (interactive)
		{
			//create a progress window
			ProgressWindow pw=new ProgressWindow("Opening OPC project", interactive);
			ThreadPool.QueueUserWorkItem(new WaitCallback(work_openProject), pw);
			pw.ShowDialog();
		}
		else
			work_openProject(new NullProgressCallback());//don't show the progress window


		// A failed load leaves an empty project; the warning only appears in interactive mode.
		if (root == null) 
		{
			root = new OPCRootNode();
			if (interactive)
				MessageBox.Show(this, "Warning - could not open the previous project.\nCreating" +
					" an empty project.", "SolvoLix", MessageBoxButtons.OK);
		}

		tree.Nodes.Add(root);
		tree.SelectedNode = root;
		tree.ExpandAll();
		pgrid.SelectedObject = root.ptbl;
		setFile(settings.lastProject);
		//check for too many controllers - if so then close everything
		if (root.Nodes.Count > clim)
		{
			if (interactive)
				MessageBox.Show(this, "This copy of SolvoLix is authorized for " + clim + " controllers.\nThe project contains too many controllers and will be closed.",
					"SolvoLix");
			newProject();
		}
	}

	public delegate void work_openProjectHandler(Object status);

	/// <summary>
	/// Like work_openMI_Click, but reads the file named in the settings and records in the event
	/// log whether a non-interactive load succeeded.
	/// </summary>
	private void work_openProject(Object status)
	{
		if (this.InvokeRequired)
			this.Invoke(new work_openProjectHandler(this.work_openProject), new Object[] {status});
		else
		{
			IProgressCallback i = (IProgressCallback)status;
			try
			{
				i.Begin(0, 4);
				i.SetText("Clearing controllers...");
				i.StepTo(0);
				shutdownAlertandDelete(true);
				i.StepTo(1);
				tree.Nodes.Clear();
				i.StepTo(2);
				i.SetText("Opening OPC project...");
				// The stored path is read again here; loadStartupProject checked earlier that the
				// file exists.
				root = OPCRootNode.deserialize(settings.lastProject);
				if (!interactive)
					EventLog.WriteEntry("SOLVOLIX", root != null ?
						"Loaded configuration: " + settings.lastProject :
						"Could not load configuration: " + settings.lastProject);
				i.StepTo(3);

			}
			catch (System.Threading.ThreadAbortException) { }
			catch (System.Threading.ThreadInterruptedException) { }	//fall through
			finally{i.End();}
		}
	}


	/// <summary>
	/// Saves over lastfile directly, or goes through Save As when the project is untitled.
	/// </summary>
	private void saveMI_Click(object sender, System.EventArgs e)
	{
		if (!interactive) return; //no command line options
		if (lastfile==null)
			saveasMI_Click(sender, e);
		else
		{
			// The title is only marked clean when serialize returns true.
			lastSaveOK=root.serialize(lastfile);
			if (lastSaveOK)
				updateTB(false);
			else 	if (interactive)
				MessageBox.Show(this, "Warning - could not save the project.",
					"SolvoLix", MessageBoxButtons.OK);
		}
	}

	/// <summary>
	/// Asks for a file name and saves through the progress window. A string sender is used as the
	/// suggested file name.
	/// </summary>
	private void saveasMI_Click(object sender, System.EventArgs e)
	{
		if (!interactive) return; //no command line options
		saveFD.FileName = null;
		// Any other sender leaves the file name cleared.
		if (sender is System.String)
			saveFD.FileName = (String)sender;

		DialogResult r=saveFD.ShowDialog(this);
		if (r.Equals(DialogResult.OK))
		{
			ProgressWindow pw=new ProgressWindow("Saving OPC project", interactive);
			ThreadPool.QueueUserWorkItem(new WaitCallback(work_saveasMI_Click), pw);
			pw.ShowDialog();


			// lastSaveOK was set by work_saveasMI_Click; on success setFile records the name and
			// clears edited.
			if (lastSaveOK)
				setFile(saveFD.FileName);
			else 	
				MessageBox.Show(this, "Warning - could not save the project.",
					"SolvoLix", MessageBoxButtons.OK);
		}
	}

	public delegate void work_saveasMI_ClickHandler(Object status);

	private void work_saveasMI_Click(Object status)
	{
		if (this.InvokeRequired)
			this.Invoke(new work_saveasMI_ClickHandler(this.work_saveasMI_Click), new Object[] {status});
		else
		{
			// Cleared first, so an interrupted or aborted save leaves the flag false.
			lastSaveOK=false;
			IProgressCallback i = (IProgressCallback)status;
			try
			{
				i.Begin(0, 2);
				i.SetText("Saving OPC project...");
				i.StepTo(0);
				lastSaveOK=root.serialize(saveFD.FileName);
				i.StepTo(1);

			}
			catch (System.Threading.ThreadAbortException) { }
			catch (System.Threading.ThreadInterruptedException) { }	//fall through
			finally{i.End();}
		}
	}

	/// <summary>
	/// Maps toolbar buttons to the controller and tag handlers; tag buttons pass a type code from 0
	/// to 5 as the sender with null EventArgs, which addTagMI_Click reads as a Util.TagEnum.
	/// </summary>
	private void tbar_ButtonClick(object sender, System.Windows.Forms.ToolBarButtonClickEventArgs e)
	{
		if (e.Button.Equals(newConBut))
			addControllerMI_Click(sender, null);
		else if (e.Button.Equals(newReg))
		{
			java.lang.Integer iobj=new java.lang.Integer(0);
			addTagMI_Click(iobj, null);
		}
		else if (e.Button.Equals(newDI))
		{
			java.lang.Integer iobj=new java.lang.Integer(1);
			addTagMI_Click(iobj, null);
		}
		else if (e.Button.Equals(newDO))
		{
			java.lang.Integer iobj=new java.lang.Integer(2);
			addTagMI_Click(iobj, null);
		}
		else if (e.Button.Equals(newAI))
		{
			java.lang.Integer iobj=new java.lang.Integer(3);
			addTagMI_Click(iobj, null);
		}
		else if (e.Button.Equals(newAO))
		{
			java.lang.Integer iobj=new java.lang.Integer(4);
			addTagMI_Click(iobj, null);
		}
		else if (e.Button.Equals(newFlag))
		{
			java.lang.Integer iobj=new java.lang.Integer(5);
			addTagMI_Click(iobj, null);
		}

	}

	/// <summary>
	/// Starts editing the label in place; tree_BeforeLabelEdit and tree_AfterLabelEdit do the
	/// checks.
	/// </summary>
	private void renConMI_Click(object sender, System.EventArgs e)
	{
		TreeNode n=tree.SelectedNode;
		if (n==null)
			return;
		n.BeginEdit();
	}

	private void RenTagMI_Click(object sender, System.EventArgs e)
	{
		TreeNode n=tree.SelectedNode;
		if (n==null)
			return;
		n.BeginEdit();	
	}

	/// <summary>
	/// Any property change marks the project edited; the grid is refreshed because changing one
	/// property can change which properties are shown.
	/// </summary>
	private void pgrid_PropertyValueChanged(object s, System.Windows.Forms.PropertyValueChangedEventArgs e)
	{
		updateTB(true);
		pgrid.Refresh();	//cuz the structure will have changed...
	}

	/**<summary> wrties a log entry with a predictible format</summary>*/
	public virtual void writeToLog(String s)
	{
		// Prefixes the current date and time and writes to both the trace file and the debug
		// window.
		String msg = new java.util.Date() + "  " + s;
		Trace.WriteLine(msg);
		debugWindow.addMessage(msg);
	}
	/**<summary> wrties a log entry with a predictible format</summary>*/
	public virtual void writeDebug(String s)
	{
		// Same format as writeToLog, but it goes to the debug window only, and only while that
		// window is visible; nothing reaches the log file.
		String msg = new java.util.Date() + "  " + s;
		if (debugWindow.Visible)
			debugWindow.addMessage(msg);

	}
	/// <summary>
	/// Always written to the trace log; the event log entry is added only when non-interactive.
	/// </summary>
	private void slikda_OnClientConnect(object sender, NDI.SLIKDA.Interop.SLIKServer.OnClientConnectEventArgs eventArgs)
	{
		writeToLog("client connected");
		if (interactive)
			return;
		EventLog.WriteEntry("SOLVOLIX", "client connect");
	}

	private void slikda_OnClientDisconnect(object sender, NDI.SLIKDA.Interop.SLIKServer.OnClientDisconnectEventArgs eventArgs)
	{
		writeToLog("client disconnected");
		if (interactive)
			return;
		EventLog.WriteEntry("SOLVOLIX", "client disconnect");
	}

	/// <summary>
	/// Ticks are ignored until MainForm_Load has created the updater.
	/// </summary>
	private void sbTimer_Tick(object sender, System.EventArgs e)
	{
		if (sbarUpdater == null) return;
		sbarUpdater.update();
	}

	/// <summary>
	/// Delete removes a tag only, with the same confirmation as the context menu; controllers are
	/// not deleted by key.
	/// </summary>
	private void tree_KeyDown(object sender, System.Windows.Forms.KeyEventArgs e)
	{
		if ((e.KeyCode.Equals(Keys.Delete)) && (tree.SelectedNode is OPCTagNode))
			delNodeMI_Click(sender, null);
		

	}

	/// <summary>
	/// The debug window is kept in a field and shown again instead of being recreated.
	/// </summary>
	private void debugMI_Click(object sender, System.EventArgs e)
	{
		debugWindow.Show();
		debugWindow.BringToFront();
	}


	/// <summary>
	/// Replaces the selected controller's tags with rows read from a CSV file. Each row with at
	/// least three fields gives the name, the index and the type's full name.
	/// </summary>
	private void iCCSVMI_Click(object sender, System.EventArgs e)
	{

		TreeNode n=tree.SelectedNode;
		if (n==null)
			return;
		if (!(n is OPCControllerNode))
			return;
		OPCControllerNode cn=(OPCControllerNode) n;

		DialogResult res=MessageBox.Show(this,
			"This will clear all the tags defined in this controller and replace them with the imported data - are you sure you want to do this?",
			"SolvoLix", MessageBoxButtons.YesNo);
		if (res.Equals(DialogResult.No))
			return;

		openCSV.FileName=null;
		DialogResult r=openCSV.ShowDialog(this);
		if (r.Equals(DialogResult.OK))
		{
			String filename = openCSV.FileName;
			try
			{
				// The reader is opened before anything is deleted, so a file that cannot be opened
				// leaves the tags in place; deletion then runs before readAll.
				CSVReader r1 = new CSVReader(new java.io.FileReader(filename));
				//delete all existing tags
				int size = cn.Nodes.Count;
				int nondel = 0;
				int i;
				// The loop reads at index nondel and advances it only past nodes that are not
				// tags, so it counts on delete() taking each tag out of cn.Nodes; it runs once per
				// original child.
				for (i = 0; i < size; i++)
				{
					TreeNode tn = cn.Nodes[nondel];
					if (tn is OPCTagNode)
					{
						OPCTagNode totn = (OPCTagNode) tn;
						totn.delete();
					}
					else 
						nondel++;
				}

				//now add new ones
				java.util.ArrayList files = r1.readAll();
				// Rows with fewer than three fields are skipped; for example the row "A,7,x" gives
				// a tag named A with index 7 and the type whose full name is "x".
				for (int j = 0; (j < files.size()); j++)
				{
					String[] data = (String[]) files.get(j);
					if (data.Length >= 3)
					{
						OPCTagNode otn = new OPCTagNode(data[0]);
						otn.index = new java.lang.Integer(data[1]);
						n.Nodes.Add(otn);
						otn.init(Util.TagEnumUtils.getTypeByFullName(data[2]));
					}

				}//end of for - for each tag

			}
			catch (java.io.IOException x)
			{
				MessageBox.Show(this, "Warning - could not import from CSV: " + x.Message, "SolvoLix", MessageBoxButtons.OK);
			}
			catch (FormatException x)	// an index that is no number
			{
				MessageBox.Show(this, "Warning - could not import from CSV: " + x.Message, "SolvoLix", MessageBoxButtons.OK);
			}

			
		}//end of if OK

	}

	/// <summary>
	/// Writes one CSV row for each tag of the selected controller, using each node's getCSVData.
	/// </summary>
	private void eCCSVMI_Click(object sender, System.EventArgs e)
	{
		TreeNode n=tree.SelectedNode;
		if (n==null)
			return;
		if (!(n is OPCControllerNode))
			return;
		OPCControllerNode cn=(OPCControllerNode) n;

		saveCSV.FileName=null;
		DialogResult r=saveCSV.ShowDialog(this);
		if (r.Equals(DialogResult.OK))
		{
			String filename = saveCSV.FileName;
			try
			{
				// The inner finally closes the writer whether or not writing ends early, and any
				// IOException is reported by the outer catch.
				CSVWriter sw = new CSVWriter(new java.io.FileWriter(filename));

				try
				{
					TreeNodeCollection tc = cn.Nodes;
					for (int i = 0; i < tc.Count; i++)
					{
						TreeNode tn = tc[i];
						if (tn is OPCTagNode)
						{
							OPCTagNode otn = (OPCTagNode) tn;
							sw.writeNext(otn.getCSVData());
						}
					}//end of for - for each tag
				}
				finally
				{
					// A row that cannot be written still leaves the file closed.
					sw.close();
				}
			}
			catch (java.io.IOException x)
			{
				MessageBox.Show(this, "Warning - could not export to CSV: " + x.Message, "SolvoLix", MessageBoxButtons.OK);
			}

			
		}//end of if OK
	}
}

}
