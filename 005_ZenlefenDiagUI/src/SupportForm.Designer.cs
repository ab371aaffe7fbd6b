using Zenlefen.Patcher;
using Zenlefen.Utilities;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Web;
using System.Windows.Forms;

namespace Zenlefen.DiagUI
{
  public class SupportForm : Form
  {
    private MainForm MainForm;
    private Translator Translate;
    private Label labLanguage;
    private TextBox tbEmail;
    private Label labCommandLine;
    private Button btnCreate;
    private Button btnCancel;
    private Label label2;
    private TextBox tbSupportText;
    private TextBox tbUsername;
    private Label label3;
    private Button btnZip;
    public bool ZipOnly = false;
    private Label label1;
    private ComboBox ddlType;
    private LinkLabel linkLabel1;
    private IContainer components = null;
    public static string LastError = "";

    public SupportForm(MainForm mainForm)
    {
      this.InitializeComponent();
      this.MainForm = mainForm;
      this.DialogResult = DialogResult.Cancel;
      this.MainForm.FixupFont(this);
      this.ddlType.SelectedIndex = 0;
      this.Translate = mainForm.GetTranslator();
      this.labCommandLine.Text = this.Translate[this.labCommandLine.Text];
      this.label1.Text = this.Translate[this.label1.Text];
      this.label2.Text = this.Translate[this.label2.Text];
      this.label3.Text = this.Translate[this.label3.Text];
      this.labLanguage.Text = this.Translate[this.labLanguage.Text];
      this.btnCancel.Text = this.Translate[this.btnCancel.Text];
      this.btnCreate.Text = this.Translate[this.btnCreate.Text];
      this.btnZip.Text = this.Translate[this.btnZip.Text];
    }

    private void btnCancel_Click(object sender, EventArgs e)
    {
      this.Close();
    }

    private void btnCreate_Click(object sender, EventArgs e)
    {
      bool flag = this.tbEmail.Text.IndexOf("@") >= 2 && this.tbEmail.Text.LastIndexOf(".") > this.tbEmail.Text.IndexOf("@");
      if (!flag)
      {
        MessageBox.Show(this.Translate["You need a valid email address to continue"]);
      }
      else
      {
        flag = this.tbSupportText.Text.Length >= 8;
        if (!flag)
        {
          MessageBox.Show(this.Translate["You need to describe your problem briefly in the 'Updating or Download Issue' text box"]);
        }
        else
        {
          flag = this.ddlType.SelectedIndex > 0;
          if (!flag)
          {
            MessageBox.Show(this.Translate["You must choose the type of problem in the drop down box."]);
          }
          else
          {
            this.DialogResult = DialogResult.OK;
            this.Close();
          }
        }
      }
    }

    private void btnZip_Click(object sender, EventArgs e)
    {
      this.ZipOnly = true;
      this.DialogResult = DialogResult.OK;
      this.Close();
    }

    private void linkLabel1_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
    {
      string fileName = "http://support.studio.example/app/home";
      try
      {
        Process.Start(new ProcessStartInfo(fileName));
      }
      catch
      {
      }
    }

    private string HashForTicket(string user, string email)
    {
      return ZenlefenUtils.BytesToHexString(ZenlefenUtils.MD5Hash("$#@" + user + "591" + email + "ZZZ" + user + email)).Substring(2, 10);
    }

    public bool CreateTicketWithAttachment(string attachFile, string extraInfo)
    {
      string s1 = "16";
      string s2 = this.tbSupportText.Text;
      if (extraInfo != null)
        s2 = s2 + Environment.NewLine + "=================" + Environment.NewLine + extraInfo + Environment.NewLine;
      try
      {
        string address = "http://account.studio.example/response/create-support-ticket.aspx";
        string s3 = "user=" + HttpUtility.UrlEncode(this.tbUsername.Text) + "&email=" + HttpUtility.UrlEncode(this.tbEmail.Text) + "&cat=" + HttpUtility.UrlEncode("Patcher Support Case: [" + this.ddlType.SelectedItem.ToString() + "]") + "&game=" + s1 + "&hash=" + this.HashForTicket(this.tbUsername.Text, this.tbEmail.Text) + "&desc=" + HttpUtility.UrlEncode(s2.Replace("<", "(").Replace(">", ")").Replace("&", " and "));
        if (attachFile != null)
        {
          byte[] data = File.ReadAllBytes(attachFile);
          s3 = s3 + "&attach=" + HttpUtility.UrlEncode(SupportForm.base64_encode(data));
        }
        using (WebClient webClient = new WebClient())
        {
          webClient.Headers[HttpRequestHeader.ContentType] = "application/x-www-form-urlencoded";
          string str = webClient.UploadString(address, s3);
          if (!str.ToUpper().StartsWith("OK"))
          {
            SupportForm.LastError = str;
            return false;
          }
        }
        return true;
      }
      catch (Exception ex)
      {
        SupportForm.LastError = ex.Message;
        return false;
      }
    }

    private static string base64_encode(byte[] data)
    {
      if (data == null)
        throw new ArgumentNullException(nameof (data));
      return Convert.ToBase64String(data);
    }

    protected override void Dispose(bool disposing)
    {
      if (disposing && this.components != null)
        this.components.Dispose();
      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      this.labLanguage = new Label();
      this.tbEmail = new TextBox();
      this.labCommandLine = new Label();
      this.btnCreate = new Button();
      this.btnCancel = new Button();
      this.label2 = new Label();
      this.tbSupportText = new TextBox();
      this.tbUsername = new TextBox();
      this.label3 = new Label();
      this.btnZip = new Button();
      this.label1 = new Label();
      this.ddlType = new ComboBox();
      this.linkLabel1 = new LinkLabel();
      this.SuspendLayout();
      this.labLanguage.Font = new Font("Arial", 9.75f, FontStyle.Italic, GraphicsUnit.Point, (byte) 0);
      this.labLanguage.ForeColor = Color.White;
      this.labLanguage.Location = new Point(12, 9);
      this.labLanguage.Name = "labLanguage";
      this.labLanguage.Size = new Size(567, 48);
      this.labLanguage.TabIndex = 50;
      this.labLanguage.Text = "This window is only for creating a support case for updating or download issues.  If you have a support case for anything related to the games, please cancel this dialog.";
      this.tbEmail.Font = new Font("Courier New", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte) 0);
      this.tbEmail.Location = new Point(177, 98);
      this.tbEmail.MaxLength = 512;
      this.tbEmail.Name = "tbEmail";
      this.tbEmail.Size = new Size(330, 22);
      this.tbEmail.TabIndex = 1;
      this.labCommandLine.AutoSize = true;
      this.labCommandLine.Font = new Font("Arial", 11.25f, FontStyle.Regular, GraphicsUnit.Point, (byte) 0);
      this.labCommandLine.ForeColor = Color.White;
      this.labCommandLine.Location = new Point(13, 99);
      this.labCommandLine.Name = "labCommandLine";
      this.labCommandLine.Size = new Size(106, 17);
      this.labCommandLine.TabIndex = 51;
      this.labCommandLine.Text = "Email Address:";
      this.btnCreate.Font = new Font("Arial", 11.25f, FontStyle.Regular, GraphicsUnit.Point, (byte) 0);
      this.btnCreate.Location = new Point(93, 455);
      this.btnCreate.Name = "btnCreate";
      this.btnCreate.Size = new Size(144, 46);
      this.btnCreate.TabIndex = 4;
      this.btnCreate.Text = "Create Support Case";
      this.btnCreate.UseVisualStyleBackColor = true;
      this.btnCreate.Click += new EventHandler(this.btnCreate_Click);
      this.btnCancel.DialogResult = DialogResult.Cancel;
      this.btnCancel.Font = new Font("Arial", 11.25f, FontStyle.Regular, GraphicsUnit.Point, (byte) 0);
      this.btnCancel.Location = new Point(273, 455);
      this.btnCancel.Name = "btnCancel";
      this.btnCancel.Size = new Size(122, 46);
      this.btnCancel.TabIndex = 5;
      this.btnCancel.Text = "Cancel";
      this.btnCancel.UseVisualStyleBackColor = true;
      this.btnCancel.Click += new EventHandler(this.btnCancel_Click);
      this.label2.AutoSize = true;
      this.label2.Font = new Font("Arial", 11.25f, FontStyle.Regular, GraphicsUnit.Point, (byte) 0);
      this.label2.ForeColor = Color.White;
      this.label2.Location = new Point(13, 181);
      this.label2.Name = "label2";
      this.label2.Size = new Size(194, 17);
      this.label2.TabIndex = 63;
      this.label2.Text = "Updating or Download Issue:";
      this.tbSupportText.Font = new Font("Courier New", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte) 0);
      this.tbSupportText.Location = new Point(16, 201);
      this.tbSupportText.MaxLength = 512;
      this.tbSupportText.Multiline = true;
      this.tbSupportText.Name = "tbSupportText";
      this.tbSupportText.ScrollBars = ScrollBars.Vertical;
      this.tbSupportText.Size = new Size(534, 191);
      this.tbSupportText.TabIndex = 3;
      this.tbUsername.Font = new Font("Courier New", 9.75f, FontStyle.Regular, GraphicsUnit.Point, (byte) 0);
      this.tbUsername.Location = new Point(177, 59);
      this.tbUsername.MaxLength = 512;
      this.tbUsername.Name = "tbUsername";
      this.tbUsername.Size = new Size(330, 22);
      this.tbUsername.TabIndex = 0;
      this.label3.AutoSize = true;
      this.label3.Font = new Font("Arial", 11.25f, FontStyle.Regular, GraphicsUnit.Point, (byte) 0);
      this.label3.ForeColor = Color.White;
      this.label3.Location = new Point(13, 60);
      this.label3.Name = "label3";
      this.label3.Size = new Size(80, 17);
      this.label3.TabIndex = 65;
      this.label3.Text = "Username:";
      this.btnZip.Font = new Font("Arial", 8f);
      this.btnZip.Location = new Point(431, 480);
      this.btnZip.Name = "btnZip";
      this.btnZip.Size = new Size(148, 21);
      this.btnZip.TabIndex = 6;
      this.btnZip.Text = "Make Log File Zip";
      this.btnZip.UseVisualStyleBackColor = true;
      this.btnZip.Click += new EventHandler(this.btnZip_Click);
      this.label1.AutoSize = true;
      this.label1.Font = new Font("Arial", 11.25f, FontStyle.Regular, GraphicsUnit.Point, (byte) 0);
      this.label1.ForeColor = Color.White;
      this.label1.Location = new Point(13, 137);
      this.label1.Name = "label1";
      this.label1.Size = new Size(118, 17);
      this.label1.TabIndex = 68;
      this.label1.Text = "Type of Problem:";
      this.ddlType.DropDownStyle = ComboBoxStyle.DropDownList;
      this.ddlType.FormattingEnabled = true;
      this.ddlType.Items.AddRange(new object[7]
      {
        "<Choose an item from this list>",
        "Cannot start downloading the game",
        "Game crashes when press Play",
        "Game used to work, now is stuck as damaged",
        "Download had started but will not finish",
        "Cannot run pre-requisiste programs",
        "Other"
      });
      this.ddlType.Location = new Point(177, 137);
      this.ddlType.Name = "ddlType";
      this.ddlType.Size = new Size(330, 24);
      this.ddlType.TabIndex = 2;
      this.linkLabel1.AutoSize = true;
      this.linkLabel1.ForeColor = Color.White;
      this.linkLabel1.LinkArea = new LinkArea(23, 22);
      this.linkLabel1.LinkColor = Color.Orange;
      this.linkLabel1.Location = new Point(53, 413);
      this.linkLabel1.Name = "linkLabel1";
      this.linkLabel1.Size = new Size(487, 20);
      this.linkLabel1.TabIndex = 70;
      this.linkLabel1.TabStop = true;
      this.linkLabel1.Text = "Make sure to check the Studio Support Website before creating a support case";
      this.linkLabel1.UseCompatibleTextRendering = true;
      this.linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(this.linkLabel1_LinkClicked);
      this.AutoScaleMode = AutoScaleMode.None;
      this.BackColor = Color.FromArgb(10, 10, 10);
      this.CancelButton = this.btnCancel;
      this.ClientSize = new Size(591, 513);
      this.Controls.Add(this.linkLabel1);
      this.Controls.Add(this.ddlType);
      this.Controls.Add(this.label1);
      this.Controls.Add(this.btnZip);
      this.Controls.Add(this.tbUsername);
      this.Controls.Add(this.label3);
      this.Controls.Add(this.tbSupportText);
      this.Controls.Add(this.label2);
      this.Controls.Add(this.btnCancel);
      this.Controls.Add(this.btnCreate);
      this.Controls.Add(this.tbEmail);
      this.Controls.Add(this.labCommandLine);
      this.Controls.Add(this.labLanguage);
      this.Font = new Font("Arial", 10f);
      this.FormBorderStyle = FormBorderStyle.FixedToolWindow;
      this.Name = "SupportForm";
      this.ShowIcon = false;
      this.ShowInTaskbar = false;
      this.StartPosition = FormStartPosition.CenterParent;
      this.Text = "Open Support Case";
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}
