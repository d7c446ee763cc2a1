/*
 * Shows the terminals that MultiTerminalService lists in a read-only grid, and edits them through
 * eight text boxes, one for each FieldNames entry, which InitializeComponent puts into _fields.
 * Picking a row copies its four table values into the boxes. Add, Edit and Remove each send a
 * request built from the boxes and then reload the grid from a fresh list response, so the grid
 * shows the service's state after each action.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Xml;
using MultiterminalXMLHandler;

namespace MultiterminalConfiguration
{
    /// <summary>
    /// The terminal table: lists the configured terminals and adds, edits and removes them through
    /// MultiTerminalService, which keeps MultiterminalConfig.xml and the terminals' ini files.
    /// </summary>
    public class Multiterminal : Form
    {
        /// <summary>
        /// The request attributes MultiTerminalService reads, in the order of the fields.
        /// </summary>
        private static readonly string[] FieldNames = { "Id", "Name", "PosId", "ConnectionType", "SocketListener", "SocketListenerPort", "ComPort", "BaudRate" };

        /// <summary>
        /// Filled by InitializeComponent under each FieldNames entry; every lookup by name relies
        /// on that having run first.
        /// </summary>
        private readonly Dictionary<string, TextBox> _fields = new Dictionary<string, TextBox>();

        public Multiterminal()
        {
            InitializeComponent();
            Load += (sender, e) => RefreshTerminals();
        }

        private void RefreshTerminals()
        {
            TerminalDataGrid.DataSource = XMLHandler.DeserializeTerminal(MultiTerminalService.CreateMultiTerminalConfigListResponse());
        }

        private void TerminalDataGridCellClick(object sender, DataGridViewCellEventArgs e)
        {
            // CurrentRow is null when no row is selected, and a bound item that is not a Terminal
            // also gives null; in both cases the boxes keep their text.
            var terminal = TerminalDataGrid.CurrentRow?.DataBoundItem as Terminal;
            if (terminal != null)
            {
                _fields["Id"].Text = terminal.Id;
                _fields["Name"].Text = terminal.Name;
                _fields["PosId"].Text = terminal.PosId;
                _fields["ConnectionType"].Text = terminal.ConnectionType;
                // The table holds no ini values; an empty field leaves its ini key as it is.
                for (int i = 4; i < FieldNames.Length; i++)
                {
                    _fields[FieldNames[i]].Text = "";
                }
            }
        }

        private void AddClick(object sender, EventArgs e)
        {
            LblStatus.Text = MultiTerminalService.AddNewTerminal(CreateRequest("AddNewTerminal")) ? "Terminal added" : "Terminal not added";
            RefreshTerminals();
        }

        private void EditClick(object sender, EventArgs e)
        {
            MultiTerminalService.EditTerminal(CreateRequest("EditTerminal"));
            LblStatus.Text = "Terminal changed";
            RefreshTerminals();
        }

        private void RemoveClick(object sender, EventArgs e)
        {
            // Only the Id box decides what is removed, so an id typed by hand wins over the
            // selected row.
            LblStatus.Text = MultiTerminalService.RemoveTerminal(_fields["Id"].Text) ? "Terminal removed" : "Terminal not removed";
            RefreshTerminals();
        }

        /// <summary>
        /// NetsRequest/MultiterminalConfigRequest/(action) with one attribute a field.
        /// </summary>
        private XmlDocument CreateRequest(string action)
        {
            var request = new XmlDocument();
            // Each AppendChild returns the node it appended, so the chain nests three levels and
            // node ends as the action element, e.g.
            // NetsRequest/MultiterminalConfigRequest/EditTerminal.
            var node = (XmlElement)request.AppendChild(request.CreateElement("NetsRequest"))
                .AppendChild(request.CreateElement("MultiterminalConfigRequest"))
                .AppendChild(request.CreateElement(action));
            foreach (string name in FieldNames)
            {
                // Every attribute is written, including empty ones, with surrounding spaces
                // trimmed.
                node.SetAttribute(name, _fields[name].Text.Trim());
            }
            return request;
        }

        #region Windows Form Designer generated code

        private DataGridView TerminalDataGrid;
        private Button BtnAdd;
        private Button BtnEdit;
        private Button BtnRemove;
        private Label LblStatus;

        /// <summary>
        /// Lays the boxes out four to a row, 180 pixels apart and 48 down per row: FieldNames[5],
        /// SocketListenerPort, lands in column 1, row 1, with its label at (193, 61) and its box at
        /// (193, 78).
        /// </summary>
        private void InitializeComponent()
        {
            this.TerminalDataGrid = new DataGridView();
            this.BtnAdd = new Button();
            this.BtnEdit = new Button();
            this.BtnRemove = new Button();
            this.LblStatus = new Label();
            ((ISupportInitialize)(this.TerminalDataGrid)).BeginInit();
            this.SuspendLayout();
            for (int i = 0; i < FieldNames.Length; i++)
            {
                var label = new Label { Text = FieldNames[i], Location = new System.Drawing.Point(13 + (i % 4) * 180, 13 + (i / 4) * 48), Size = new System.Drawing.Size(170, 16) };
                var field = new TextBox { Name = "Txt" + FieldNames[i], Location = new System.Drawing.Point(13 + (i % 4) * 180, 30 + (i / 4) * 48), Size = new System.Drawing.Size(170, 20) };
                _fields[FieldNames[i]] = field;
                this.Controls.Add(label);
                this.Controls.Add(field);
            }
            this.BtnAdd.Location = new System.Drawing.Point(13, 110);
            this.BtnAdd.Text = "Add";
            this.BtnAdd.Click += new EventHandler(AddClick);
            this.BtnEdit.Location = new System.Drawing.Point(100, 110);
            this.BtnEdit.Text = "Edit";
            this.BtnEdit.Click += new EventHandler(EditClick);
            this.BtnRemove.Location = new System.Drawing.Point(187, 110);
            this.BtnRemove.Text = "Remove";
            this.BtnRemove.Click += new EventHandler(RemoveClick);
            this.LblStatus.Location = new System.Drawing.Point(280, 115);
            this.LblStatus.Size = new System.Drawing.Size(450, 16);
            // 
            // TerminalDataGrid
            // 
            this.TerminalDataGrid.AllowUserToAddRows = false;
            this.TerminalDataGrid.AllowUserToDeleteRows = false;
            this.TerminalDataGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.TerminalDataGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.TerminalDataGrid.Location = new System.Drawing.Point(13, 145);
            this.TerminalDataGrid.MultiSelect = false;
            this.TerminalDataGrid.Name = "TerminalDataGrid";
            this.TerminalDataGrid.ReadOnly = true;
            this.TerminalDataGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            this.TerminalDataGrid.Size = new System.Drawing.Size(722, 228);
            this.TerminalDataGrid.CellClick += new DataGridViewCellEventHandler(TerminalDataGridCellClick);
            // 
            // Multiterminal
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(746, 385);
            this.Controls.Add(this.TerminalDataGrid);
            this.Controls.Add(this.BtnAdd);
            this.Controls.Add(this.BtnEdit);
            this.Controls.Add(this.BtnRemove);
            this.Controls.Add(this.LblStatus);
            this.Name = "Multiterminal";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Multiterminal Config";
            ((ISupportInitialize)(this.TerminalDataGrid)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
