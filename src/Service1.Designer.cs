namespace LanbeVo
{
    partial class Service1
    {
        private System.ComponentModel.IContainer components = null;

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.ASICTimer = new System.Timers.Timer();
            this.eventLogML = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(this.ASICTimer)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.eventLogML)).BeginInit();
            // 
            // ASICTimer
            // 
            this.ASICTimer.Enabled = true;
            this.ASICTimer.Interval = 6000D;
            this.ASICTimer.Elapsed += new System.Timers.ElapsedEventHandler(this.ASICTimer_Elapsed);
            // 
            // Service1
            // 
            this.ServiceName = "Service1";
            ((System.ComponentModel.ISupportInitialize)(this.ASICTimer)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.eventLogML)).EndInit();
        }

        private System.Timers.Timer ASICTimer;
        private System.Diagnostics.EventLog eventLogML;
    }
}
