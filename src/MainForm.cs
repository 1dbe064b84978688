/*
 * Runs the pooling jobs once when the form loads and again on each tick of the hourly timer
 * (3,600,000 ms). The meter sync must run before the reading copy, which the reading diff and then
 * the machine-production copy follow.
 */
using System;
using System.Windows.Forms;

namespace DataPoolingService
{
    public partial class MainForm : Form
    {
        public MainForm()
        {
            InitializeComponent();
        }

        private void MainForm_Load(object sender, EventArgs e)
        {
            PoolData();
        }

        private void timer1_Tick(object sender, EventArgs e)
        {
            PoolData();
        }

        // One pooling run: new DAL objects each time, so no state is carried between runs.
        private void PoolData()
        {
            DALscada DALscada = new DALscada();
            DALscada.SyncUtilitySubMeterData();
            DALscada.GetAndInsertData();
            DALscada.InsertReadingDiff();

            DALmachine DALmachine = new DALmachine();
            DALmachine.executeProcess();
        }
    }
}
