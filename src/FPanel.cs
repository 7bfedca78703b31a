/*
 * Builds a window of command buttons from an ini file and sends each button's text commands over a
 * single TCP connection. The constructor runs a fixed chain: it finds the ini file, scans it into
 * commandButton records and host tokens, checks and resolves the host, and lays out the buttons.
 * Only when every step succeeds does it enable the timer that calls openConnection. Once
 * connected, clicks write a button's commands as ASCII lines to the shared NetworkStream, and a
 * polling timer echoes server replies into the console. An optional auto-click timer cycles
 * through the buttons in file order while a second timer fills a progress bar.
 */
using System;
using System.Drawing;
using System.Collections;
using System.Text;
using System.Windows.Forms;
using System.Net;
using System.Net.Sockets;
using System.Xml.Serialization;
using System.IO;


namespace tcpCommandPanel
{
    public class FPanel : System.Windows.Forms.Form
    {
        /// <summary>
        /// File name looked for by SearchIniFile, first in the local application data folder and
        /// then beside the executable.
        /// </summary>
        private const string iniFileName = "TcpIpCommandInterface.ini";
        
        private System.ComponentModel.IContainer components;
        private TextBox aConsole;
        private Panel pn_Buttons;
        private StatusStrip statusStrip1;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private Timer timerCheckConnection;
        private Timer timerReceive;
        private Panel panel2;
        private CheckBox cB_printServerResponse;
        private Label label1;
        private TextBox tB_timerButtonSwitch;
        private ToolTip toolTip1;
        private Timer timer_buttonClicking;
        private CheckBox cB_autoClicking;
        private ProgressBar pB_autoClick;
        private Timer timer_ProgressBar;


        /// <summary>
        /// commandButton records in ini file order. scanIniFile fills it, addTheCommandButtons
        /// gives each one a control, and the auto-click timer indexes into it.
        /// </summary>
        private ArrayList myButtons = new ArrayList();
        private int port;
        private IPAddress hostIP;
        /// <summary>
        /// Read from a '$! btnFontSize' line and zero when that line is absent; only values 7 to 24
        /// are applied to the buttons.
        /// </summary>
        private int myFontSize;
        /// <summary>
        /// Tokens of the '$! host ...' line: index 1 is 'host', 2 the address or name, 3 'port', 4
        /// the port number.
        /// </summary>
        private string[] ipString= new string[0];
        public Button aButton = new Button();
        /// <summary>
        /// One client for the form's lifetime; networkStream is set only after a successful Connect
        /// and stays null before that.
        /// </summary>
        private TcpClient tcpClient = new TcpClient();
        private IPEndPoint myIpEndPoint;
        private NetworkStream networkStream;
        /// <summary>
        /// Failed connection attempts since the last success; it decides when retries slow down.
        /// </summary>
        private int retryCounter;
        /// <summary>
        /// Incremented once for each command line written, by manual and automatic clicks alike.
        /// </summary>
        private int commandCounter;
        /// <summary>
        /// Index into myButtons of the button the next auto-click tick sends; it wraps back to 0
        /// after the last button.
        /// </summary>
        private int nextCommandButton;
        /// <summary>
        /// Progress bar increment in milliseconds, set to one tenth of the auto-click interval.
        /// </summary>
        private int myProgressBarSteps;


        /// <summary>
        /// Disposes the timers and tooltip registered in components before the base form is
        /// disposed.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and places the controls and wires the timers: the connection check every 2000
        /// ms, the receive poll every 500 ms, and auto-click every 30000 ms until auto-click start
        /// overwrites that interval.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FPanel));
            this.statusStrip1 = new System.Windows.Forms.StatusStrip();
            this.toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
            this.aConsole = new System.Windows.Forms.TextBox();
            this.pn_Buttons = new System.Windows.Forms.Panel();
            this.timerCheckConnection = new System.Windows.Forms.Timer(this.components);
            this.timerReceive = new System.Windows.Forms.Timer(this.components);
            this.panel2 = new System.Windows.Forms.Panel();
            this.pB_autoClick = new System.Windows.Forms.ProgressBar();
            this.cB_autoClicking = new System.Windows.Forms.CheckBox();
            this.label1 = new System.Windows.Forms.Label();
            this.tB_timerButtonSwitch = new System.Windows.Forms.TextBox();
            this.cB_printServerResponse = new System.Windows.Forms.CheckBox();
            this.toolTip1 = new System.Windows.Forms.ToolTip(this.components);
            this.timer_buttonClicking = new System.Windows.Forms.Timer(this.components);
            this.timer_ProgressBar = new System.Windows.Forms.Timer(this.components);
            this.statusStrip1.SuspendLayout();
            this.panel2.SuspendLayout();
            this.SuspendLayout();
            // 
            // statusStrip1
            // 
            this.statusStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.toolStripStatusLabel1});
            this.statusStrip1.Location = new System.Drawing.Point(0, 363);
            this.statusStrip1.Name = "statusStrip1";
            this.statusStrip1.Padding = new System.Windows.Forms.Padding(1, 0, 19, 0);
            this.statusStrip1.Size = new System.Drawing.Size(619, 22);
            this.statusStrip1.TabIndex = 2;
            this.statusStrip1.Text = "statusStrip1";
            // 
            // toolStripStatusLabel1
            // 
            this.toolStripStatusLabel1.Font = new System.Drawing.Font("Tahoma", 7.8F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            this.toolStripStatusLabel1.Size = new System.Drawing.Size(75, 17);
            this.toolStripStatusLabel1.Text = "Connected";
            // 
            // aConsole
            // 
            this.aConsole.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.aConsole.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.aConsole.Location = new System.Drawing.Point(0, 234);
            this.aConsole.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.aConsole.Multiline = true;
            this.aConsole.Name = "aConsole";
            this.aConsole.ScrollBars = System.Windows.Forms.ScrollBars.Both;
            this.aConsole.Size = new System.Drawing.Size(619, 129);
            this.aConsole.TabIndex = 0;
            // 
            // pn_Buttons
            // 
            this.pn_Buttons.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)));
            this.pn_Buttons.BackgroundImage = global::tcpCommandPanel.Properties.Resources.Melvorix_Logo;
            this.pn_Buttons.Location = new System.Drawing.Point(0, 0);
            this.pn_Buttons.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.pn_Buttons.Name = "pn_Buttons";
            this.pn_Buttons.Size = new System.Drawing.Size(396, 234);
            this.pn_Buttons.TabIndex = 1;
            // 
            // timerCheckConnection
            // 
            this.timerCheckConnection.Interval = 2000;
            this.timerCheckConnection.Tick += new System.EventHandler(this.timerCheckConnection_Tick);
            // 
            // timerReceive
            // 
            this.timerReceive.Interval = 500;
            this.timerReceive.Tick += new System.EventHandler(this.timerReceive_Tick);
            // 
            // panel2
            // 
            this.panel2.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.panel2.Controls.Add(this.pB_autoClick);
            this.panel2.Controls.Add(this.cB_autoClicking);
            this.panel2.Controls.Add(this.label1);
            this.panel2.Controls.Add(this.tB_timerButtonSwitch);
            this.panel2.Controls.Add(this.cB_printServerResponse);
            this.panel2.Dock = System.Windows.Forms.DockStyle.Right;
            this.panel2.Location = new System.Drawing.Point(402, 0);
            this.panel2.Name = "panel2";
            this.panel2.Size = new System.Drawing.Size(217, 234);
            this.panel2.TabIndex = 3;
            // 
            // pB_autoClick
            // 
            this.pB_autoClick.Location = new System.Drawing.Point(27, 129);
            this.pB_autoClick.Name = "pB_autoClick";
            this.pB_autoClick.Size = new System.Drawing.Size(128, 17);
            this.pB_autoClick.TabIndex = 4;
            // 
            // cB_autoClicking
            // 
            this.cB_autoClicking.Appearance = System.Windows.Forms.Appearance.Button;
            this.cB_autoClicking.AutoSize = true;
            this.cB_autoClicking.Location = new System.Drawing.Point(27, 96);
            this.cB_autoClicking.Name = "cB_autoClicking";
            this.cB_autoClicking.Size = new System.Drawing.Size(128, 27);
            this.cB_autoClicking.TabIndex = 3;
            this.cB_autoClicking.Text = "auto click buttons";
            this.cB_autoClicking.UseVisualStyleBackColor = true;
            this.cB_autoClicking.CheckedChanged += new System.EventHandler(this.cB_autoClicking_CheckedChanged);
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Location = new System.Drawing.Point(70, 45);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(76, 17);
            this.label1.TabIndex = 2;
            this.label1.Text = "Intervall [s]";
            // 
            // tB_timerButtonSwitch
            // 
            this.tB_timerButtonSwitch.Location = new System.Drawing.Point(4, 41);
            this.tB_timerButtonSwitch.Name = "tB_timerButtonSwitch";
            this.tB_timerButtonSwitch.Size = new System.Drawing.Size(59, 22);
            this.tB_timerButtonSwitch.TabIndex = 1;
            this.tB_timerButtonSwitch.Text = "30";
            // 
            // cB_printServerResponse
            // 
            this.cB_printServerResponse.AutoSize = true;
            this.cB_printServerResponse.Checked = true;
            this.cB_printServerResponse.CheckState = System.Windows.Forms.CheckState.Checked;
            this.cB_printServerResponse.Location = new System.Drawing.Point(4, 13);
            this.cB_printServerResponse.Name = "cB_printServerResponse";
            this.cB_printServerResponse.Size = new System.Drawing.Size(168, 21);
            this.cB_printServerResponse.TabIndex = 0;
            this.cB_printServerResponse.Text = "Show server response";
            this.cB_printServerResponse.UseVisualStyleBackColor = true;
            this.cB_printServerResponse.CheckedChanged += new System.EventHandler(this.cB_printServerResponse_CheckedChanged);
            // 
            // timer_buttonClicking
            // 
            this.timer_buttonClicking.Interval = 30000;
            this.timer_buttonClicking.Tick += new System.EventHandler(this.timer_buttonClicking_Tick);
            // 
            // timer_ProgressBar
            // 
            this.timer_ProgressBar.Tick += new System.EventHandler(this.timer_ProgressBar_Tick);
            // 
            // FPanel
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(619, 385);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.aConsole);
            this.Controls.Add(this.statusStrip1);
            this.Controls.Add(this.pn_Buttons);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(3, 2, 3, 2);
            this.Name = "FPanel";
            this.Text = "TCPCommand Panel V1.2.1.2";
            this.statusStrip1.ResumeLayout(false);
            this.statusStrip1.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

       

        /// <summary>
        /// Each setup step must succeed before the next one runs. A failure writes a message to the
        /// status label and returns early.
        /// </summary>
        public FPanel()
        {
            this.InitializeComponent();
            string iniFile = SearchIniFile();
            if (iniFile.Length > 0)
                aConsole.AppendText("\r\nWorking with:\r\n" + iniFile);
            else
            {
                toolStripStatusLabel1.Text = "Ini file not found !";
                // Every early return leaves timerCheckConnection disabled, so no connection is
                // attempted and no buttons are created.
                return;
            }
            if (scanIniFile(iniFile) != 0)
            {
                toolStripStatusLabel1.Text = "Error parsing ini file !";
                return;
            }
            if (checkHostParameters() != 0)
            {
                toolStripStatusLabel1.Text = "Could not interpret host parameters!";
                return;
            }
            // Indexes 2 and 4 exist here because checkHostParameters has confirmed at least five
            // tokens.
            aConsole.AppendText("\r\nHost: " + ipString[2] + " port: " + ipString[4]);
            
            // An ini file with a valid host line but no btnCaption lines stops here.
            if (myButtons.Count == 0)
            {
                toolStripStatusLabel1.Text = "No commands in the ini file found !";
                return;
            }
            this.addTheCommandButtons();
            toolStripStatusLabel1.Text = "Ini file successfully read.";
            toolTip1.SetToolTip(tB_timerButtonSwitch, "Time in seconds until the next button is beeing activated");
            toolTip1.SetToolTip(cB_printServerResponse, "will enable / disable printing the output");
            toolTip1.SetToolTip(cB_autoClicking, "enable / disable automatic button clicking");
            // The first connection attempt comes at the timer's first tick, 2 s later, not right
            // away.
            timerCheckConnection.Enabled = true;
        } // end of constructor

        /// <summary>
        /// Gives every button the same size, taken from the measured captions, and lays the buttons
        /// out row by row in a grid. The form and the button panel are resized to fit that grid.
        /// </summary>
        private void addTheCommandButtons()
        {
            int top = 5;
            int widthOfBtn = 20;
            int heightOfBtn = 10;

            int columns = 2;
            int rows = 1;

            int x = 0;
            int y = 0;

            int row = 0;

            // This starting size stays in use when every caption measures smaller in both
            // dimensions.
            SizeF vMaxSize = new SizeF(40f, 12f);
            SizeF vStringSize;
            Size btnSize = new Size();
            // Used only to measure caption text, and disposed once measuring is done.
            Graphics g = Graphics.FromHwnd(this.Handle);

            Font tmpFont = new Font("MS Sans Serif", 8.0f);
            // Font sizes outside 7 to 24, including the zero left when no btnFontSize line was
            // found, keep the 8 pt default.
            if (myFontSize > 6 & myFontSize < 25)
            {
                tmpFont = new Font("MS Sans Serif", myFontSize);
                aConsole.AppendText("\r\nButtonSize : " + myFontSize.ToString());
            }

            foreach (commandButton tmpBtn in myButtons)
            {
                vStringSize = g.MeasureString(tmpBtn.btnCaption, tmpFont);
                if (vMaxSize.Height < vStringSize.Height | vMaxSize.Width < vStringSize.Width)
                {
                    vMaxSize = vStringSize;
                }
            }
            g.Dispose();

            // Example: a caption measuring 60x13 gives buttons of 80x25, and a grid cell of 90
            // wide by 29 high.
            btnSize.Height = (int)vMaxSize.Height + 12;
            btnSize.Width = (int)vMaxSize.Width + 20;
            widthOfBtn = btnSize.Width + 10;                    // control distance
            heightOfBtn = btnSize.Height + 4;
                    
            // Two columns are used up to 22 buttons. Beyond that, 35 buttons give 35/10+1 = 4
            // columns.
            if(myButtons.Count > 22)
                columns = myButtons.Count / 10 + 1;
            this.Width = columns *widthOfBtn+10+230;
           
           pn_Buttons.Width = columns * widthOfBtn + 10;
            
            // Example: 5 buttons in 2 columns give 5/2+1 = 3 rows.
            rows = myButtons.Count / columns + 1;
            this.Height = rows * heightOfBtn+40+150;
            pn_Buttons.Height = Height +40;
            foreach (commandButton tmpBtn in myButtons)
            {
                row++;
                tmpBtn.theButton = new Button();
                tmpBtn.theButton.Size = btnSize;
                tmpBtn.theButton.Font = tmpFont;
                tmpBtn.theButton.BackColor = tmpBtn.myBtnColor;
                tmpBtn.theButton.Text = tmpBtn.btnCaption;
                // x runs through the columns left to right; y moves to the next row after the last
                // column is filled.
                tmpBtn.theButton.Top = top + y * heightOfBtn;
                tmpBtn.theButton.Left = 5 + x * widthOfBtn;
                pn_Buttons.Controls.Add(tmpBtn.theButton);
                // All buttons share one Click handler, which finds its record again by caption.
                tmpBtn.theButton.Click += new EventHandler(commandButton_Click);
                if (x < columns - 1)
                    x++;
                else
                {
                    x = 0;
                    y++;
                }
            }
        } // end of addTheCommandButtons

        /// <summary>
        /// Returns 0 when connected and 1 on failure. It is called repeatedly by
        /// timerCheckConnection until a call succeeds.
        /// </summary>
        public int openConnection()
        {
            toolStripStatusLabel1.Text = "Trying to connect to " + hostIP + "...";
            try
            {                  
                myIpEndPoint  = new IPEndPoint(hostIP, port);
                this.tcpClient.Connect(myIpEndPoint);
                networkStream = tcpClient.GetStream();
            }
            catch (Exception e)
            {
                retryCounter++;
                // From the fourth failure on, retries come every 30 s instead of every 2 s.
                if (retryCounter > 3)
                    timerCheckConnection.Interval = 30000;
                aConsole.AppendText ("\r\nError ! Could not connect to : "+ this.hostIP.ToString() + " , Port: " + port.ToString());
                aConsole.AppendText("\r\n  Details: " + e.Message);
                toolStripStatusLabel1.Text = "Connection to host failed ! (Try " + retryCounter.ToString() + ")";
                return 1;
            }
            toolStripStatusLabel1.Text = "Connected";
            // Polling stops once connected. The 10000 ms interval only matters if the timer is
            // enabled again.
            timerCheckConnection.Enabled = false;
            timerCheckConnection.Interval = 10000;
            // Receive polling starts only now, and only if the response checkbox is checked.
            timerReceive.Enabled = cB_printServerResponse.Checked;
            retryCounter = 0;
            return 0;
        } // end of openConnection

        /// <summary>
        /// Checks the tokens in ipString and sets port and hostIP. It returns 0 on success, 1 for a
        /// format or port error, and 2 when the host cannot be resolved.
        /// </summary>
        private int checkHostParameters()
        {
            if (ipString.GetLength(0) < 5)
            {
                aConsole.AppendText("\r\nError parsing the IP settings for the remote host !");
                aConsole.AppendText("\r\n  Missing parameter(s) !");
                aConsole.AppendText("\r\n  Expected: $! host <IPAddress|name> port <port>");
                aConsole.ScrollToCaret();
                return 1;
            }

            // The keywords are matched by position and exactly, so 'Host' or a different token
            // order is rejected.
            if (ipString[1] != "host" | ipString[3] != "port")
            {
                aConsole.AppendText("\r\nError parsing the IP settings for the remote host !");
                aConsole.AppendText("\r\n  host or port keyword missing !");
                aConsole.AppendText("\r\n  Expected: $! host <IPAddress|name> port <port>");
                return 1;
            }

            try
            {
                // Convert.ToUInt16 limits the port to 23..65535; a larger value overflows and is
                // reported by the catch.
                port = Convert.ToUInt16(ipString[4]);
                if (port < 23)
                {
                    aConsole.AppendText("\r\n Error: host port must not be smaller then 23 !");
                    return 1;
                }
            }
            catch (Exception e)
            {
                aConsole.AppendText("\r\nError parsing host port : " + e.Message);
                return 1;
            }
            IPAddress[] auxList;
            try
            {
                // The first IPv4 address is used, as the client is IPv4; without one, the first
                // address. Return value 2 is still nonzero, so the constructor stops as for any
                // other error.
                auxList = Dns.GetHostAddresses(ipString[2]);
                hostIP = Array.Find(auxList, a => a.AddressFamily == AddressFamily.InterNetwork) ?? auxList[0];
            }
            catch (Exception e)
            {
                aConsole.AppendText("\r\nWarning ! Can not resolve / convert host IP address: " + e.Message);
                return 2;
            }
            return 0;
        } // end of checkHostParameters

        /// <summary>
        /// Makes three passes over the file's lines: the first finds the host line, the second the
        /// font size, and the third the buttons with their assign lines. It returns 0 on success
        /// and 1 on the first error. An exception from reading the file reaches the caller.
        /// </summary>
        private short scanIniFile(string iniFile)
        {
            commandButton tmpBtn;
            string tmpString;
            // Adjacent separators produce empty tokens, so "$!  host" with two spaces puts an
            // empty token at index 1 and is not recognised. The '=' separator also lets
            // "host=name" split.
            char[] whiteSpace = { ' ', '\t', '=', '"' };
            char[] quote = { '"'};
              
            char[] myListSep = { ',' };
            
            string[] strings = new string[8];
            string[] tmpColor = new string[5];
            bool ipSettingsFound = false;
            bool fontSizeFound = false;
            int counter = 0;
           
            string[] iniContent = System.IO.File.ReadAllLines(iniFile);

            // Stops at the first matching host line; any later host lines are ignored.
            while (counter < iniContent.Length & ! ipSettingsFound)
            {
                tmpString = iniContent[counter];
                // Lines shorter than six characters are skipped in all three passes.
                if (tmpString.Length < 6)
                {
                    counter++;
                    continue; // empty line
                }
                if (tmpString.IndexOf("$!") ==0)
                {
                     strings = tmpString.Split(whiteSpace, 8);
                     if(strings.Length > 1 && strings[1] == "host")
                     {
                         ipString = strings;
                         ipSettingsFound = true;
                     }
                }
                counter++;
            } // end of reading ipSettings
            
            if (!ipSettingsFound)
            {  //----------------------------> bail out
                aConsole.AppendText("\r\nError !: IPSettings not found !"); 
                return 1;
            }
            
            counter = 0;    // search for fontsize
            // Only the first btnFontSize line counts. A failed conversion leaves myFontSize at 0,
            // so the default font is used.
            while (counter < iniContent.Length & !fontSizeFound)
            {
                tmpString = iniContent[counter];
                if (tmpString.Length < 6)
                {
                    counter++;
                    continue; // empty line
                }
                if (tmpString.IndexOf("$!") == 0)
                {
                    strings = tmpString.Split(whiteSpace, 8);
                    if (strings.Length > 1 && strings[1] == "btnFontSize")
                    {
                        fontSizeFound = true;
                        if (strings.GetLength(0) < 3)
                        {
                            // counter is zero-based, so the reported line number is one less than
                            // an editor's line number.
                            aConsole.AppendText("\r\nWarning: Could not set fontsize, problem in line :" + counter.ToString());
                            aConsole.AppendText("\r\n  Using default instead");
                        }
                        else
                        {
                            try
                            {
                                myFontSize = Convert.ToInt16(strings[2]);
                            }
                            catch (Exception)
                            {
                                aConsole.AppendText("\r\nWarning: Could not set fontsize, error in line :" + counter.ToString());
                            }

                        }
                    }
                }
                counter++;
            } // end of reading fontsize

           
            counter = 0;
            while (counter < iniContent.Length)
            {
                tmpString = iniContent[counter];
                if (tmpString.Length < 6)
                {
                    counter++;
                    continue; // empty line
                }
                
                if (tmpString.IndexOf("$!") != 0)
                { counter++; continue; } // not what we need take the next one

                // Example: $! btnCaption "Load English 1" btnColor "255,192,200" splits into "$!
                // btnCaption ", "Load English 1", " btnColor ", "255,192,200".
                strings = tmpString.Split(quote, 8, System.StringSplitOptions.RemoveEmptyEntries);

                if(strings.Length < 2)
                { counter++; continue; }        // not what we need take the next one
                // Host and font-size lines split into a single part on quotes and are skipped by
                // the length check above.
                if (strings[0].IndexOf("btnCaption") == -1)
                { counter++; continue; }     // not what we need take the next one

                tmpBtn = new commandButton();
                tmpBtn.btnCaption = strings[1];
                // The colour is optional; without it myBtnColor keeps the default Color value.
                if (strings.Length > 3)
                {
                    if (strings[2].IndexOf("btnColor") == -1)
                    {
                        aConsole.AppendText("\r\nError parsing file in line: " + counter.ToString());
                        aConsole.AppendText("\r\n  Line is: " + tmpString);
                        aConsole.AppendText("\r\n  Expexted something like: $! btnCaption \"Load English 1\" btnColor \"255,192,200\"");
                        return 1;
                    }
                    tmpColor = strings[3].Split(myListSep, StringSplitOptions.RemoveEmptyEntries);
                    try 
                    {
                        // FromArgb throws for a component outside 0..255, and fewer than three
                        // components cause an index error. Both are caught and stop the whole
                        // scan.
                        tmpBtn.myBtnColor = Color.FromArgb(Convert.ToInt16(tmpColor[0]), Convert.ToInt16(tmpColor[1]), Convert.ToInt16(tmpColor[2]));
                    }
                    catch (Exception e)
                    {
                        aConsole.AppendText("\r\nError parsing file in line: " + counter.ToString());
                        aConsole.AppendText("\r\n" + e.Message);
                        return 1;
                    }
                }
                counter++;

                // Collects the lines that follow the caption line until the next "$!" line or the
                // end of the file.
                while(counter <iniContent.Length)
                {
                    tmpString = iniContent[counter];
                    if (tmpString.Length < 6)
                    {
                        counter++;
                        continue; // empty line
                    }
                    if (tmpString.IndexOf("$!") == 0)
                    {   
                        // Steps back so the outer loop's counter++ lands on this "$!" line again,
                        // letting it start the next button.
                        counter--;
                        break;
                    }
                    // Only lines beginning with "assign" at the first column are commands; any
                    // other lines in between are ignored.
                    if (tmpString.IndexOf("assign") == 0)
                    {
                        strings = tmpString.Split(quote, 8, System.StringSplitOptions.RemoveEmptyEntries);
                        if (strings.Length > 1)
                        {
                            // Single quotes become double quotes, so a command can contain quotes
                            // even though the line is split on double quotes: assign "say 'hi'"
                            // sends say "hi".
                            strings[1] = strings[1].Replace("'", "\"");
                            tmpBtn.commands.Add(strings[1]);
                        }
                        else
                        {
                            aConsole.AppendText("\r\nError parsing file in line: " + counter.ToString());
                            aConsole.AppendText("\r\n  Content of the line: " + tmpString);
                            aConsole.AppendText("\r\n  Lineparts : " + strings.Length);
                            return 1;
                        }
                    }
                    counter++;
                }
                // A caption with no assign lines still becomes a button, one that sends nothing
                // when clicked.
                myButtons.Add(tmpBtn);
                counter++;
            }
            
            return 0;
        } // end of scanIniFile

        /// <summary>
        /// Finds the record for the clicked button and writes each of its commands, ending each
        /// with CRLF, to the network stream.
        /// </summary>
        void commandButton_Click(object aObject, EventArgs e)
        {
            string[] workStr;
            string tmpString;
            commandButton workBtn = null;

            // Button.ToString() yields "System.Windows.Forms.Button, Text: <caption>", so the part
            // after the first ':' is the caption.
            workStr = aObject.ToString().Split(new char[] { ':' }, 2);// get only the button 
            
            tmpString = workStr[1].Trim();
                
            // The first caption match wins, so buttons with duplicate captions all send the first
            // record's commands.
            foreach (commandButton tmpBtn in myButtons)
            {
                if(tmpBtn.btnCaption == tmpString )
                {
                    workBtn = tmpBtn;
                    break;
                }
            }
            if (workBtn == null)
            {
                    aConsole.AppendText("\r\nError ! The selected button does not exist");
                    aConsole.AppendText("\r\n        So the programmer has done something wrong.");
                    return;
            } // end of we have not found the button

             try
             {
                 // If a write fails partway, the commands before it have already been sent; the
                 // rest are skipped.
                 for (int i =0; i < workBtn.commands.Count; i++)
                 {
                     commandCounter++;
                     tmpString = workBtn.commands[i] + "\r\n";
                     // The byte count uses the string length, which equals the ASCII byte count
                     // because ASCII encoding gives one byte per character.
                     networkStream.Write(Encoding.ASCII.GetBytes(tmpString), 0, tmpString.Length);
                     aConsole.AppendText("\r\n" + DateTime.Now + " -> " + workBtn.commands[i]);
                 }
             }
             catch (Exception ex)
             {
                 aConsole.AppendText("\r\n" + DateTime.Now + " Error executing " + workBtn.btnCaption);
                 aConsole.AppendText("\r\n Issue : " + ex.Message);
                 toolStripStatusLabel1.Text = "Connection broken !";
             }

        } // end of commandButton_Click

        /// <summary>
        /// Returns the full ini path, or "" when neither location has the file.
        /// </summary>
        private string SearchIniFile()
        {
            int pos;
            string auxString = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

            aConsole.AppendText("\r\nLooking for " + iniFileName + " in: ");
            aConsole.AppendText("\r\n" + auxString);

            if (File.Exists(auxString + "\\" + iniFileName))
            {
                aConsole.AppendText(".. -> OK");
                return auxString + "\\" + iniFileName;
            }
            else
                aConsole.AppendText("..-> not found.");

            // The fallback folder comes from the executable's path, cut just before the last
            // occurrence of "tcpCommandPanel".
            auxString = System.Environment.GetCommandLineArgs()[0];
            pos = auxString.LastIndexOf("tcpCommandPanel");
           
            // The name must appear after the first character of the path; otherwise the search
            // ends with "".
            if (pos > 0)
            {
                auxString = auxString.Substring(0, pos);
                aConsole.AppendText("\r\n" + auxString);
            }
            else
            {
                aConsole.AppendText("\r\nError in searchpath: " + auxString);
                return "";
            }

            if (File.Exists(auxString + "\\" + iniFileName))
            {
                aConsole.AppendText(".. -> OK");
                return auxString + iniFileName;
            }
            else
                aConsole.AppendText(".. -> not found.");

            
            return "";
        } //end of search

        /// <summary>
        /// Decodes the bytes as ASCII, so bytes above 127 come out as '?'.
        /// </summary>
        private String ByteArrayToString(byte[] arr)
        {
            System.Text.ASCIIEncoding enc = new System.Text.ASCIIEncoding();
            return enc.GetString(arr);
        }

        /// <summary>
        /// Runs until openConnection succeeds, which disables this timer.
        /// </summary>
        private void timerCheckConnection_Tick(object sender, EventArgs e)
        {
            if (!tcpClient.Connected)
                openConnection();
        }

        private void timerReceive_Tick(object sender, EventArgs e)
        {
            int length = 0;
            Byte[] receivedBytes = new Byte[8192];

            try
            {
                // Reading only when data is waiting keeps Read from blocking the UI thread. Each
                // tick reads at most 8192 bytes, so a longer reply is printed over several ticks
                // as separate lines.
                if (networkStream.DataAvailable)
                 length = networkStream.Read(receivedBytes, 0, receivedBytes.Length);
            }
            catch (Exception ex)
            {
                aConsole.AppendText("\r\n Exception while reading data from LAN");
                aConsole.AppendText("\r\n Message: " + ex.Message);
                return;
            }
            if (length > 0)
                aConsole.AppendText("\r\n   <- " + Encoding.ASCII.GetString(receivedBytes, 0, length));
        }

         
        /// <summary>
        /// While unchecked, incoming data stays unread in the socket buffer and appears once
        /// polling is switched on again.
        /// </summary>
        private void cB_printServerResponse_CheckedChanged(object sender, EventArgs e)
        {
            if(cB_printServerResponse.Checked)
                timerReceive.Enabled = true;
            else
                timerReceive.Enabled = false;
        }

        /// <summary>
        /// Sends the commands of one button per tick, stepping through myButtons in file order.
        /// </summary>
        private void timer_buttonClicking_Tick(object sender, EventArgs e)
        {
            if (myButtons.Count == 0)
                return;
            commandButton workBtn = (commandButton)myButtons[nextCommandButton];

            try
            {
                string tmpString;
                foreach (string str in workBtn.commands)
                {
                    commandCounter++;
                    tmpString = str + "\r\n";
                    networkStream.Write(Encoding.ASCII.GetBytes(tmpString), 0, tmpString.Length);
                    aConsole.AppendText("\r\n" + DateTime.Now + "  -> " + str);
                }
            }
            catch (Exception ex)
            {
                aConsole.AppendText("\r\n" + DateTime.Now + " Error executing " + workBtn.btnCaption);
                aConsole.AppendText("\r\n Issue : " + ex.Message);
                toolStripStatusLabel1.Text = "Connection broken !";
                // Returns before advancing, so the next tick retries the same button.
                return;
            }
            if (nextCommandButton >= myButtons.Count - 1)
                nextCommandButton = 0;
            else
                nextCommandButton++;

            // Restarts the progress bar for the next interval.
            pB_autoClick.Value = 0;
        }


        /// <summary>
        /// Starting reads the interval in seconds and starts both timers from the first button;
        /// stopping halts both timers and clears the bar.
        /// </summary>
        private void cB_autoClicking_CheckedChanged(object sender, EventArgs e)
        {
            if (cB_autoClicking.Checked)
            {
                if (tB_timerButtonSwitch.Text.Length == 0)
                {
                    aConsole.AppendText("\r\n Please enter a intervall !");
                    // Setting Checked to false raises CheckedChanged again, which runs the stop
                    // branch below.
                    cB_autoClicking.Checked = false;
                    return;
                }
                try
                {
                    // Example: "30" gives 30000 ms. A value of zero or less makes the Interval
                    // setter throw, which the catch below handles.
                    timer_buttonClicking.Interval = 1000 * Convert.ToInt32(tB_timerButtonSwitch.Text);
                }
                catch (Exception ex)
                {
                    aConsole.AppendText("\r\n\r\nError: could not convert: " + tB_timerButtonSwitch.Text + " to a time intervall !");
                    aConsole.AppendText("\r\n   Error message: " + ex.Message);
                    cB_autoClicking.Checked = false;
                    return;
                }
                aConsole.AppendText("\r\n\r\n" + DateTime.Now + "  Started auto - clicking...");
                cB_autoClicking.Text = "Stop auto clicking";
                pB_autoClick.Maximum = timer_buttonClicking.Interval;
                // Example: a 30000 ms maximum gives 3000 ms steps, so the bar fills in ten ticks.
                myProgressBarSteps = pB_autoClick.Maximum / 10;
                timer_ProgressBar.Interval = myProgressBarSteps;
                timer_buttonClicking.Enabled = true;
                timer_ProgressBar.Enabled = true;
                // The first automatic send is button 0, after one full interval.
                nextCommandButton = 0;
            }
            else
            {
                aConsole.AppendText("\r\n\r\n" + DateTime.Now + "  Stopped auto clicking.");
                cB_autoClicking.Text = "Start auto clicking";
                timer_buttonClicking.Enabled = false;
                timer_ProgressBar.Enabled = false;
                pB_autoClick.Value = 0;
            }
        }

        private void timer_ProgressBar_Tick(object sender, EventArgs e)
        {
            // Clamps to Maximum, because a ProgressBar throws when Value is set above it.
            if (pB_autoClick.Value + myProgressBarSteps > pB_autoClick.Maximum)
                pB_autoClick.Value =  pB_autoClick.Maximum;
            else
                pB_autoClick.Value += myProgressBarSteps;
        }

        /// <summary>
        /// One ini button: its caption, the command lines to send, its colour, and the control
        /// created for it.
        /// </summary>
        private class commandButton
        {
            public string btnCaption;
            public ArrayList commands = new ArrayList();
            public Color myBtnColor;
            /// <summary>
            /// Null until addTheCommandButtons creates the control.
            /// </summary>
            public Button theButton;

        }

    } // end of main class
} // end of nameSpace tcpCommandPanel
