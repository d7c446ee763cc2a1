/*
 * Polls the terminal workers on a background task every half second, copies each one into a
 * RowItem and hands the list to UpdateData on the UI thread through Invoke, which rebinds the
 * grid. Clicking a row remembers its terminal id and writes that terminal's session objects into
 * the text box. Each later refresh rewrites the text box for the remembered terminal while it is
 * still listed. The load handler creates the cancellation source and the binding source before it
 * starts the task, and closing the form cancels that source.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.Linq;
using System.Web.Script.Serialization;
using System.Text;
using System.ComponentModel;
using RenbeDor.Interfaces;

namespace RenbeDor.Ui
{
    /// <summary>
    /// Inner UI listing the terminal workers and the session objects of the selected terminal
    /// </summary>
    public class Main : Form
    {
        /// <summary>
        /// Signature of UpdateData, so the background task can pass it to Control.Invoke.
        /// </summary>
        private delegate void GridViewDataBind(IEnumerable<RowItem> workers);
        /// <summary>
        /// Created on load and cancelled in FormClosing; the polling loop reads its token.
        /// </summary>
        private CancellationTokenSource _taskToken;
        private BindingSource _bindingSource;
        /// <summary>
        /// Stays empty until a row is clicked, and while it is empty no details are refreshed.
        /// </summary>
        private String _selectedTerminalId;

        public Main()
        {
            InitializeComponent();
            Load += MainFormLoad; 
        }

        private void MainFormLoad(object sender, EventArgs e)
        {
            _taskToken = new CancellationTokenSource();
            // The row type is given before binding: Mono's grid makes its columns only from a
            // source that has a schema when it is bound, and stays empty otherwise.
            _bindingSource = new BindingSource { DataSource = typeof(RowItem) };
            FormClosing += Main_FormClosing;
            TerminalDataGrid.DataSource = _bindingSource;
            _selectedTerminalId = string.Empty;
            // Started only after the binding source is set, because the first refresh writes to
            // it.
            Task.Factory.StartNew(UpdateGridView, _taskToken.Token); 
        }

        private void UpdateData(IEnumerable<RowItem> workers)
        {
            // The Select passed in from UpdateGridView is lazy, so ToList runs the projection here
            // on the UI thread, once; the lookup and the binding then share the same row objects.
            var workerList = workers.ToList();

            // If the remembered terminal is missing from this refresh, the text box keeps its last
            // content.
            if (!string.IsNullOrEmpty(_selectedTerminalId) && workerList.Any(x => x.TerminalId == _selectedTerminalId))
            {
                UpdateDetails(workerList.First(x => x.TerminalId == _selectedTerminalId)); 
            }

            _bindingSource.DataSource = workerList; 
        }

        private void UpdateGridView()
        {
            while (true)
            {
                try
                {
                    // Invoke waits until UpdateData has finished on the UI thread, so two
                    // refreshes never run at the same time.
                    Invoke(new GridViewDataBind(UpdateData), OnePayAtTable.Instance.TerminalWorkers.Select(x => new RowItem
                    {
                        TerminalId = x.TerminalId,
                        Enabled = x.Enabled,
                        State = x.State, 
                        LastExecutedCommand = x.LastExecutedCommand, 
                        SessionObjects = x.SessionObjects
                    }));
                }
                catch (Exception)
                {
                    throw;
                }

                Thread.Sleep(500); 

                // Cancellation is checked only between refreshes, after the pause, so the task
                // ends as cancelled within about 500 ms of closing.
                if (_taskToken.Token.IsCancellationRequested)
                {
                    _taskToken.Token.ThrowIfCancellationRequested();
                }
            }

            // ReSharper disable once FunctionNeverReturns
        }

        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            _taskToken.Cancel();
        }

        /// <summary>
        /// Ignored unless the grid's current row is also selected and is bound to a RowItem.
        /// </summary>
        private void TerminalDataGridCellClick(object sender, DataGridViewCellEventArgs e)
        {
            if (TerminalDataGrid.CurrentRow == null || !TerminalDataGrid.CurrentRow.Selected)
            {
                return;
            }

            var item = TerminalDataGrid.CurrentRow.DataBoundItem as RowItem;

            if (item == null)
            {
                return;
            }

            // Remembered so that each later refresh keeps the details for this terminal current.
            _selectedTerminalId = item.TerminalId;
            UpdateDetails(item);
        }

        private void UpdateDetails(RowItem rowItem)
        {
            // Cleared first, so a terminal with no session objects leaves the box empty.
            TxtDetails.Text = string.Empty;

            var objectLists = new StringBuilder();

            var javaScriptSerializer = new JavaScriptSerializer();

            foreach (var item in rowItem.SessionObjects)
            {
                // Each entry becomes one line holding the key, four spaces and the value
                // serialized as JSON; for example, key "amount" with value 12 gives "amount
                // 12".
                objectLists.AppendFormat("{0}    {1}{2}", item.Key, javaScriptSerializer.Serialize(item.Value), Environment.NewLine);
            }

            TxtDetails.Text = objectLists.ToString(); 
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TextBox TxtDetails;
        private System.Windows.Forms.DataGridView TerminalDataGrid;

        /// <summary>
        /// Places the details text box at the top and the read-only, single-select grid below it,
        /// and wires the cell click handler.
        /// </summary>
        private void InitializeComponent()
        {
            this.TxtDetails = new System.Windows.Forms.TextBox(); 
            this.TerminalDataGrid = new System.Windows.Forms.DataGridView();

            ((ISupportInitialize)(this.TerminalDataGrid)).BeginInit();
            this.SuspendLayout();
            this.TxtDetails.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top
                        | System.Windows.Forms.AnchorStyles.Left
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.TxtDetails.Location = new System.Drawing.Point(13, 13);
            this.TxtDetails.Multiline = true;
            this.TxtDetails.Name = "TxtDetails";
            this.TxtDetails.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.TxtDetails.Size = new System.Drawing.Size(721, 218);
            this.TxtDetails.TabIndex = 1;
            // 
            // TerminalDataGrid
            // 
            this.TerminalDataGrid.AllowUserToAddRows = false;
            this.TerminalDataGrid.AllowUserToDeleteRows = false;
            this.TerminalDataGrid.AllowUserToResizeColumns = false;
            this.TerminalDataGrid.AllowUserToResizeRows = false;
            this.TerminalDataGrid.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom
                        | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right)));
            this.TerminalDataGrid.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.TerminalDataGrid.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.TerminalDataGrid.GridColor = System.Drawing.SystemColors.MenuHighlight;
            this.TerminalDataGrid.Location = new System.Drawing.Point(13, 237);
            this.TerminalDataGrid.MultiSelect = false;
            this.TerminalDataGrid.Name = "TerminalDataGrid";
            this.TerminalDataGrid.ReadOnly = true;
            this.TerminalDataGrid.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.TerminalDataGrid.Size = new System.Drawing.Size(722, 136);
            this.TerminalDataGrid.TabIndex = 0;
            this.TerminalDataGrid.CellClick += new DataGridViewCellEventHandler(TerminalDataGridCellClick); 
            // 
            // Main
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(746, 385);
            this.Controls.Add(this.TerminalDataGrid);
            this.Controls.Add(this.TxtDetails);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "Main";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "One Pay @ Table";
            ((ISupportInitialize)(this.TerminalDataGrid)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout(); 
        }

        #endregion
    }
}
