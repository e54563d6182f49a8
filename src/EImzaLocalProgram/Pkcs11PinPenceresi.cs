/*
 * Shows a PIN prompt and a warning message box on a separate STA thread, and blocks the calling
 * thread until the window closes. This lets code that is not running a WinForms message loop still
 * get input from the user. Each helper starts the thread and waits on a ManualResetEventSlim that
 * the thread sets in its finally block, then rethrows any exception caught on that thread. The PIN
 * form builds its controls in code and repeatedly pushes itself to the foreground. It reports OK
 * only after a non-blank trimmed PIN is entered.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace EImzaLocalProgram
{
    internal static class Pkcs11PinPenceresi
    {
        /// <summary>
        /// Returns the trimmed PIN when the user confirms, and an empty string on cancel, Esc or
        /// window close. deneme and denemeSiniri are used only for the attempt label on the form.
        /// </summary>
        public static string PinIste(int deneme, int denemeSiniri)
        {
            // These locals are captured by the thread delegate and written on the dialog thread.
            // They are read here only after sinyal.Wait returns, so the Set/Wait pair orders the
            // write before the read.
            string sonucPin = "";
            Exception dialogHata = null;

            using (ManualResetEventSlim sinyal = new ManualResetEventSlim(false))
            {
                Thread thread = new Thread(delegate ()
                {
                    try
                    {
                        using (Pkcs11PinForm form = new Pkcs11PinForm(deneme, denemeSiniri))
                        {
                            DialogResult result = form.ShowDialog();
                            sonucPin = result == DialogResult.OK ? form.PinDegeri : "";
                        }
                    }
                    catch (Exception ex)
                    {
                        dialogHata = ex;
                    }
                    finally
                    {
                        // Set runs in finally so Wait is released even if building the form or
                        // ShowDialog throws; without it the caller would block forever.
                        sinyal.Set();
                    }
                });
                // A background thread does not keep the process alive if the dialog thread is
                // still running at shutdown.
                thread.IsBackground = true;
                // WinForms dialogs need a single-threaded apartment, and the apartment state must
                // be set before Start.
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                sinyal.Wait();
            }

            if (dialogHata != null)
            {
                // An exception raised on the dialog thread surfaces on the caller's thread here
                // instead of being lost.
                throw dialogHata;
            }

            return sonucPin ?? "";
        }

        /// <summary>
        /// Uses the same thread, wait and rethrow pattern as PinIste. A null message becomes an
        /// empty string, a null title becomes "Bilgi", and the icon is always the exclamation icon.
        /// </summary>
        public static void MesajGoster(string mesaj, string baslik)
        {
            Exception dialogHata = null;

            using (ManualResetEventSlim sinyal = new ManualResetEventSlim(false))
            {
                Thread thread = new Thread(delegate ()
                {
                    try
                    {
                        MessageBox.Show(mesaj ?? "", baslik ?? "Bilgi", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                    }
                    catch (Exception ex)
                    {
                        dialogHata = ex;
                    }
                    finally
                    {
                        sinyal.Set();
                    }
                });
                thread.IsBackground = true;
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                sinyal.Wait();
            }

            if (dialogHata != null)
            {
                throw dialogHata;
            }
        }
    }

    internal sealed class Pkcs11PinForm : Form
    {
        /// <summary>
        /// Set only by BtnDevam_Click. It stays null when the form is cancelled, and PinIste does
        /// not read it in that case.
        /// </summary>
        public string PinDegeri { get; private set; }

        private readonly TextBox _txtPin;
        private readonly CheckBox _chkPinGoster;
        private readonly Button _btnDevam;
        private readonly Button _btnIptal;

        /// <summary>
        /// ShowWindow command that restores a minimized or maximized window to its normal size.
        /// </summary>
        private const int SW_RESTORE = 9;

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);

        public Pkcs11PinForm(int deneme, int denemeSiniri)
        {
            Text = "E-imza PIN Girisi";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = true;
            TopMost = true;

            Width = 480;
            Height = 290;
            Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
            BackColor = System.Drawing.Color.FromArgb(245, 247, 250);

            Panel pnlBaslik = new Panel();
            pnlBaslik.Left = 0;
            pnlBaslik.Top = 0;
            pnlBaslik.Width = ClientSize.Width;
            pnlBaslik.Height = 56;
            pnlBaslik.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            pnlBaslik.BackColor = System.Drawing.Color.FromArgb(0, 95, 184);

            Label lblBaslik = new Label();
            lblBaslik.Left = 16;
            lblBaslik.Top = 16;
            lblBaslik.Width = 430;
            lblBaslik.Height = 24;
            lblBaslik.Text = "Kart PIN girisi";
            lblBaslik.ForeColor = System.Drawing.Color.White;
            lblBaslik.Font = new System.Drawing.Font("Segoe UI Semibold", 11F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point);
            pnlBaslik.Controls.Add(lblBaslik);

            Label lblBilgi = new Label();
            lblBilgi.Left = 20;
            lblBilgi.Top = 72;
            lblBilgi.Width = 430;
            lblBilgi.Height = 36;
            lblBilgi.Text = "E-imza islemini tamamlamak icin kart PIN bilginizi giriniz.";
            lblBilgi.ForeColor = System.Drawing.Color.FromArgb(33, 37, 41);

            Label lblDeneme = new Label();
            lblDeneme.Left = 20;
            lblDeneme.Top = 108;
            lblDeneme.Width = 430;
            lblDeneme.Height = 20;
            lblDeneme.ForeColor = System.Drawing.Color.FromArgb(73, 80, 87);
            // With deneme 2 and denemeSiniri 3 the label reads "Deneme: 2/3". A limit of 1 or less
            // always shows "Deneme: 1/1", whatever deneme is.
            lblDeneme.Text = denemeSiniri > 1 ? ("Deneme: " + deneme + "/" + denemeSiniri) : ("Deneme: 1/1");

            _txtPin = new TextBox();
            _txtPin.Left = 20;
            _txtPin.Top = 136;
            _txtPin.Width = 430;
            _txtPin.Height = 30;
            _txtPin.PasswordChar = '*';
            _txtPin.MaxLength = 32;
            _txtPin.BorderStyle = BorderStyle.FixedSingle;
            _txtPin.BackColor = System.Drawing.Color.White;

            _chkPinGoster = new CheckBox();
            _chkPinGoster.Left = 20;
            _chkPinGoster.Top = 172;
            _chkPinGoster.Width = 180;
            _chkPinGoster.Height = 24;
            _chkPinGoster.Text = "PIN goster";
            _chkPinGoster.ForeColor = System.Drawing.Color.FromArgb(73, 80, 87);
            _chkPinGoster.CheckedChanged += ChkPinGoster_CheckedChanged;

            _btnIptal = new Button();
            _btnIptal.Left = 258;
            _btnIptal.Top = 210;
            _btnIptal.Width = 92;
            _btnIptal.Height = 34;
            _btnIptal.Text = "Iptal";
            // Because this button has a DialogResult, clicking it closes the modal form as Cancel
            // with no handler. CancelButton also maps Esc to this button.
            _btnIptal.DialogResult = DialogResult.Cancel;
            _btnIptal.FlatStyle = FlatStyle.Flat;
            _btnIptal.FlatAppearance.BorderColor = System.Drawing.Color.FromArgb(173, 181, 189);
            _btnIptal.FlatAppearance.BorderSize = 1;
            _btnIptal.BackColor = System.Drawing.Color.White;
            _btnIptal.ForeColor = System.Drawing.Color.FromArgb(52, 58, 64);

            // Devam has no DialogResult, so clicking it does not close the form by itself;
            // BtnDevam_Click decides whether the form closes.
            _btnDevam = new Button();
            _btnDevam.Left = 358;
            _btnDevam.Top = 210;
            _btnDevam.Width = 92;
            _btnDevam.Height = 34;
            _btnDevam.Text = "Devam";
            _btnDevam.FlatStyle = FlatStyle.Flat;
            _btnDevam.FlatAppearance.BorderSize = 0;
            _btnDevam.BackColor = System.Drawing.Color.FromArgb(0, 120, 212);
            _btnDevam.ForeColor = System.Drawing.Color.White;
            _btnDevam.Click += BtnDevam_Click;

            // Enter triggers BtnDevam_Click, so Enter goes through the same empty-PIN check as a
            // click.
            AcceptButton = _btnDevam;
            CancelButton = _btnIptal;

            Controls.Add(pnlBaslik);
            Controls.Add(lblBilgi);
            Controls.Add(lblDeneme);
            Controls.Add(_txtPin);
            Controls.Add(_chkPinGoster);
            Controls.Add(_btnIptal);
            Controls.Add(_btnDevam);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            OnPlanaGetirGuvenli();
            _txtPin.Focus();
            _txtPin.SelectAll();

            // Runs the foreground and focus steps once more after 250 ms. The timer stops and
            // disposes itself on its first tick, so it fires only once per showing.
            System.Windows.Forms.Timer birKereDaha = new System.Windows.Forms.Timer();
            birKereDaha.Interval = 250;
            birKereDaha.Tick += delegate (object s, EventArgs ev)
            {
                birKereDaha.Stop();
                birKereDaha.Dispose();
                OnPlanaGetirGuvenli();
                _txtPin.Focus();
            };
            birKereDaha.Start();
        }

        protected override void OnActivated(EventArgs e)
        {
            base.OnActivated(e);
            OnPlanaGetirGuvenli();
        }

        /// <summary>
        /// Restores the window, raises it and activates it through both Win32 calls and Form
        /// methods. Any exception is swallowed, so a failure here never stops the dialog from
        /// showing.
        /// </summary>
        private void OnPlanaGetirGuvenli()
        {
            try
            {
                // Reading Handle creates the native window if it does not exist yet, so the Win32
                // calls below get a valid handle.
                IntPtr handle = Handle;
                TopMost = true;
                ShowWindow(handle, SW_RESTORE);
                BringWindowToTop(handle);
                SetForegroundWindow(handle);
                Activate();
                BringToFront();
            }
            catch
            {
            }
        }

        private void ChkPinGoster_CheckedChanged(object sender, EventArgs e)
        {
            // A PasswordChar of '\0' shows the text as typed; '*' masks it again.
            _txtPin.PasswordChar = _chkPinGoster.Checked ? '\0' : '*';
        }

        private void BtnDevam_Click(object sender, EventArgs e)
        {
            // Surrounding whitespace is trimmed, so "  1234 " is returned as "1234", and an
            // all-space entry counts as empty.
            string temiz = (_txtPin.Text ?? "").Trim();
            if (temiz.Length == 0)
            {
                // The form stays open after this warning, and focus returns to the PIN box so the
                // user can try again.
                MessageBox.Show("PIN alani bos olamaz.", "E-imza PIN", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _txtPin.Focus();
                return;
            }

            PinDegeri = temiz;
            // Setting DialogResult on a modal form already closes it. ShowDialog then returns OK,
            // and PinIste reads PinDegeri.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
