using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace VparControls
{
    public class VparHtmlEditor : System.Windows.Forms.UserControl
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Filled with the raw bytes of the file opened through the toolbar's open-file button.
        /// </summary>
        public byte[] imgBinaryData ;
        public String sPathFile ;

        public VparHtmlEditor()
        {
            InitializeComponent();
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(VparHtmlEditor));
            this.imagelist = new System.Windows.Forms.ImageList(this.components);
            this.InsertObject = new System.Windows.Forms.ContextMenu();
            this.menuItem9 = new System.Windows.Forms.MenuItem();
            this.menuItem6 = new System.Windows.Forms.MenuItem();
            this.menuItem1 = new System.Windows.Forms.MenuItem();
            this.menuItem2 = new System.Windows.Forms.MenuItem();
            this.menuItem3 = new System.Windows.Forms.MenuItem();
            this.menuItem4 = new System.Windows.Forms.MenuItem();
            this.menuItem5 = new System.Windows.Forms.MenuItem();
            this.menuItem7 = new System.Windows.Forms.MenuItem();
            this.menuItem8 = new System.Windows.Forms.MenuItem();
            this.menuItem10 = new System.Windows.Forms.MenuItem();
            this.menuItem12 = new System.Windows.Forms.MenuItem();
            this.menuItem11 = new System.Windows.Forms.MenuItem();
            this.menuItem13 = new System.Windows.Forms.MenuItem();
            this.menuItem14 = new System.Windows.Forms.MenuItem();
            this.FontSize = new System.Windows.Forms.ContextMenu();
            this.font1 = new System.Windows.Forms.MenuItem();
            this.font2 = new System.Windows.Forms.MenuItem();
            this.font3 = new System.Windows.Forms.MenuItem();
            this.font4 = new System.Windows.Forms.MenuItem();
            this.font5 = new System.Windows.Forms.MenuItem();
            this.font6 = new System.Windows.Forms.MenuItem();
            this.openFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.colorDialog1 = new System.Windows.Forms.ColorDialog();
            this.openFileDialog2 = new System.Windows.Forms.OpenFileDialog();
            this.WebZALBEFEN = new AxSHDocVw.AxWebBrowser();
            this.tlbCtrlRtf = new System.Windows.Forms.ToolBar();
            this.tlbButtonInsert = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonNew = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonOpenfile = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonSave = new System.Windows.Forms.ToolBarButton();
            this.toolBarButton1 = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonOpen = new System.Windows.Forms.ToolBarButton();
            this.tlbSeparator1 = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonFont = new System.Windows.Forms.ToolBarButton();
            this.tlbSeparator2 = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonUndo = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonREDO = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonCut = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonCopy = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonPaste = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonDelete = new System.Windows.Forms.ToolBarButton();
            this.tlbSeparator3 = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonBold = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonItalic = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonUnderline = new System.Windows.Forms.ToolBarButton();
            this.tlbSeparator4 = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonFORECL = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonBACKCL = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonBACKCLALL = new System.Windows.Forms.ToolBarButton();
            this.toolBarButton2 = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonLeft = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonCenter = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonRight = new System.Windows.Forms.ToolBarButton();
            this.tlbButtonBullet = new System.Windows.Forms.ToolBarButton();
            ((System.ComponentModel.ISupportInitialize)(this.WebZALBEFEN)).BeginInit();
            this.SuspendLayout();
            // 
            // imagelist
            // 
            this.imagelist.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imagelist.ImageStream")));
            this.imagelist.TransparentColor = System.Drawing.Color.Transparent;
            this.imagelist.Images.SetKeyName(0, "");
            this.imagelist.Images.SetKeyName(1, "");
            this.imagelist.Images.SetKeyName(2, "");
            this.imagelist.Images.SetKeyName(3, "");
            this.imagelist.Images.SetKeyName(4, "");
            this.imagelist.Images.SetKeyName(5, "");
            this.imagelist.Images.SetKeyName(6, "");
            this.imagelist.Images.SetKeyName(7, "");
            this.imagelist.Images.SetKeyName(8, "");
            this.imagelist.Images.SetKeyName(9, "");
            this.imagelist.Images.SetKeyName(10, "");
            this.imagelist.Images.SetKeyName(11, "");
            this.imagelist.Images.SetKeyName(12, "");
            this.imagelist.Images.SetKeyName(13, "");
            this.imagelist.Images.SetKeyName(14, "");
            this.imagelist.Images.SetKeyName(15, "");
            this.imagelist.Images.SetKeyName(16, "");
            this.imagelist.Images.SetKeyName(17, "");
            this.imagelist.Images.SetKeyName(18, "");
            this.imagelist.Images.SetKeyName(19, "");
            this.imagelist.Images.SetKeyName(20, "");
            this.imagelist.Images.SetKeyName(21, "");
            this.imagelist.Images.SetKeyName(22, "");
            // 
            // InsertObject
            // 
            this.InsertObject.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.menuItem9,
            this.menuItem6,
            this.menuItem1,
            this.menuItem2,
            this.menuItem3,
            this.menuItem4,
            this.menuItem5,
            this.menuItem7,
            this.menuItem8,
            this.menuItem10,
            this.menuItem12,
            this.menuItem11,
            this.menuItem13,
            this.menuItem14});
            // 
            // menuItem9
            // 
            this.menuItem9.Index = 0;
            this.menuItem9.Text = "Thêm đường kẻ ngang";
            this.menuItem9.Click += new System.EventHandler(this.InsertObject_Click);
            // 
            // menuItem6
            // 
            this.menuItem6.Index = 1;
            this.menuItem6.Text = "Thêm dòng chữ chạy";
            this.menuItem6.Click += new System.EventHandler(this.InsertObject_Click);
            // 
            // menuItem1
            // 
            this.menuItem1.Index = 2;
            this.menuItem1.Text = "Thêm khung";
            this.menuItem1.Click += new System.EventHandler(this.InsertObject_Click);
            // 
            // menuItem2
            // 
            this.menuItem2.Index = 3;
            this.menuItem2.Text = "Thêm nút";
            this.menuItem2.Click += new System.EventHandler(this.InsertObject_Click);
            // 
            // menuItem3
            // 
            this.menuItem3.Index = 4;
            this.menuItem3.Text = "Thêm nút đánh dấu";
            this.menuItem3.Click += new System.EventHandler(this.InsertObject_Click);
            // 
            // menuItem4
            // 
            this.menuItem4.Index = 5;
            this.menuItem4.Text = "Thêm nút chọn";
            this.menuItem4.Click += new System.EventHandler(this.InsertObject_Click);
            // 
            // menuItem5
            // 
            this.menuItem5.Index = 6;
            this.menuItem5.Text = "Thêm ô nhập text";
            this.menuItem5.Click += new System.EventHandler(this.InsertObject_Click);
            // 
            // menuItem7
            // 
            this.menuItem7.Index = 7;
            this.menuItem7.Text = "Thêm ô danh sách";
            this.menuItem7.Click += new System.EventHandler(this.InsertObject_Click);
            // 
            // menuItem8
            // 
            this.menuItem8.Index = 8;
            this.menuItem8.Text = "Thêm ô text";
            this.menuItem8.Click += new System.EventHandler(this.InsertObject_Click);
            // 
            // menuItem10
            // 
            this.menuItem10.Index = 9;
            this.menuItem10.Text = "Thêm link";
            this.menuItem10.Click += new System.EventHandler(this.InsertObject_Click);
            // 
            // menuItem12
            // 
            this.menuItem12.Index = 10;
            this.menuItem12.Text = "Xóa link";
            this.menuItem12.Click += new System.EventHandler(this.InsertObject_Click);
            // 
            // menuItem11
            // 
            this.menuItem11.Index = 11;
            this.menuItem11.Text = "Thêm ảnh từ tệp tin";
            this.menuItem11.Click += new System.EventHandler(this.InsertObject_Click);
            // 
            // menuItem13
            // 
            this.menuItem13.Index = 12;
            this.menuItem13.Text = "-";
            // 
            // menuItem14
            // 
            this.menuItem14.Index = 13;
            this.menuItem14.Text = "Trạng thái: chỉnh sửa";
            this.menuItem14.Click += new System.EventHandler(this.menuItem14_Click);
            // 
            // FontSize
            // 
            this.FontSize.MenuItems.AddRange(new System.Windows.Forms.MenuItem[] {
            this.font1,
            this.font2,
            this.font3,
            this.font4,
            this.font5,
            this.font6});
            // 
            // font1
            // 
            this.font1.Index = 0;
            this.font1.Text = "Cỡ 1";
            this.font1.Click += new System.EventHandler(this.fontX_Click);
            // 
            // font2
            // 
            this.font2.Index = 1;
            this.font2.Text = "Cỡ 2";
            this.font2.Click += new System.EventHandler(this.fontX_Click);
            // 
            // font3
            // 
            this.font3.Index = 2;
            this.font3.Text = "Cỡ 3";
            this.font3.Click += new System.EventHandler(this.fontX_Click);
            // 
            // font4
            // 
            this.font4.Index = 3;
            this.font4.Text = "Cỡ 4";
            this.font4.Click += new System.EventHandler(this.fontX_Click);
            // 
            // font5
            // 
            this.font5.Index = 4;
            this.font5.Text = "Cỡ 5";
            this.font5.Click += new System.EventHandler(this.fontX_Click);
            // 
            // font6
            // 
            this.font6.Index = 5;
            this.font6.Text = "Cỡ 6";
            this.font6.Click += new System.EventHandler(this.fontX_Click);
            // 
            // openFileDialog1
            // 
            this.openFileDialog1.Filter = "All file|*.*|Jpg|*.jpg|Gif|*.gif|Bmp|*.bmp|Png|*.png";
            this.openFileDialog1.Title = "Insert image";
            this.openFileDialog1.FileOk += new System.ComponentModel.CancelEventHandler(this.openFileDialog1_FileOk);
            // 
            // openFileDialog2
            // 
            this.openFileDialog2.Filter = "Html|*.html|Htm|*.htm|Txt|*.txt|All files|*.*";
            this.openFileDialog2.Title = "Open file";
            this.openFileDialog2.FileOk += new System.ComponentModel.CancelEventHandler(this.openFileDialog2_FileOk);
            // 
            // WebZALBEFEN
            // 
            this.WebZALBEFEN.Dock = System.Windows.Forms.DockStyle.Fill;
            this.WebZALBEFEN.Enabled = true;
            this.WebZALBEFEN.Location = new System.Drawing.Point(0, 28);
            this.WebZALBEFEN.OcxState = ((System.Windows.Forms.AxHost.State)(resources.GetObject("WebZALBEFEN.OcxState")));
            this.WebZALBEFEN.Size = new System.Drawing.Size(599, 342);
            this.WebZALBEFEN.TabIndex = 7;
            this.WebZALBEFEN.Enter += new System.EventHandler(this.WebZALBEFEN_Enter);
            this.WebZALBEFEN.CommandStateChange += new AxSHDocVw.DWebBrowserEvents2_CommandStateChangeEventHandler(this.WebZALBEFEN_CommandStateChange);
            // 
            // tlbCtrlRtf
            // 
            this.tlbCtrlRtf.Appearance = System.Windows.Forms.ToolBarAppearance.Flat;
            this.tlbCtrlRtf.Buttons.AddRange(new System.Windows.Forms.ToolBarButton[] {
            this.tlbButtonInsert,
            this.tlbButtonNew,
            this.tlbButtonOpenfile,
            this.tlbButtonSave,
            this.toolBarButton1,
            this.tlbButtonOpen,
            this.tlbSeparator1,
            this.tlbButtonFont,
            this.tlbSeparator2,
            this.tlbButtonUndo,
            this.tlbButtonREDO,
            this.tlbButtonCut,
            this.tlbButtonCopy,
            this.tlbButtonPaste,
            this.tlbButtonDelete,
            this.tlbSeparator3,
            this.tlbButtonBold,
            this.tlbButtonItalic,
            this.tlbButtonUnderline,
            this.tlbSeparator4,
            this.tlbButtonFORECL,
            this.tlbButtonBACKCL,
            this.tlbButtonBACKCLALL,
            this.toolBarButton2,
            this.tlbButtonLeft,
            this.tlbButtonCenter,
            this.tlbButtonRight,
            this.tlbButtonBullet});
            this.tlbCtrlRtf.DropDownArrows = true;
            this.tlbCtrlRtf.ImageList = this.imagelist;
            this.tlbCtrlRtf.Location = new System.Drawing.Point(0, 0);
            this.tlbCtrlRtf.Name = "tlbCtrlRtf";
            this.tlbCtrlRtf.ShowToolTips = true;
            this.tlbCtrlRtf.Size = new System.Drawing.Size(599, 28);
            this.tlbCtrlRtf.TabIndex = 6;
            this.tlbCtrlRtf.ButtonClick += new System.Windows.Forms.ToolBarButtonClickEventHandler(this.tlbCtrlRtf_ButtonClick);
            // 
            // tlbButtonInsert
            // 
            this.tlbButtonInsert.DropDownMenu = this.InsertObject;
            this.tlbButtonInsert.ImageIndex = 21;
            this.tlbButtonInsert.Name = "tlbButtonInsert";
            this.tlbButtonInsert.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
            this.tlbButtonInsert.Tag = "INSERTOBJ";
            this.tlbButtonInsert.ToolTipText = "Thêm đối tượng";
            // 
            // tlbButtonNew
            // 
            this.tlbButtonNew.ImageIndex = 0;
            this.tlbButtonNew.Name = "tlbButtonNew";
            this.tlbButtonNew.Tag = "NEW";
            this.tlbButtonNew.ToolTipText = "Tạo mới";
            // 
            // tlbButtonOpenfile
            // 
            this.tlbButtonOpenfile.ImageIndex = 1;
            this.tlbButtonOpenfile.Name = "tlbButtonOpenfile";
            this.tlbButtonOpenfile.Tag = "OPENFILE";
            this.tlbButtonOpenfile.ToolTipText = "Mở tệp tin HTML";
            // 
            // tlbButtonSave
            // 
            this.tlbButtonSave.ImageIndex = 2;
            this.tlbButtonSave.Name = "tlbButtonSave";
            this.tlbButtonSave.Tag = "SAVEAS";
            this.tlbButtonSave.ToolTipText = "Ghi tệp tin";
            // 
            // toolBarButton1
            // 
            this.toolBarButton1.Name = "toolBarButton1";
            this.toolBarButton1.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
            this.toolBarButton1.Tag = "S";
            // 
            // tlbButtonOpen
            // 
            this.tlbButtonOpen.ImageIndex = 18;
            this.tlbButtonOpen.Name = "tlbButtonOpen";
            this.tlbButtonOpen.Tag = "OPEN";
            this.tlbButtonOpen.ToolTipText = "Thêm ảnh từ tệp tin";
            // 
            // tlbSeparator1
            // 
            this.tlbSeparator1.Name = "tlbSeparator1";
            this.tlbSeparator1.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
            this.tlbSeparator1.Tag = "S";
            // 
            // tlbButtonFont
            // 
            this.tlbButtonFont.DropDownMenu = this.FontSize;
            this.tlbButtonFont.ImageIndex = 3;
            this.tlbButtonFont.Name = "tlbButtonFont";
            this.tlbButtonFont.Style = System.Windows.Forms.ToolBarButtonStyle.DropDownButton;
            this.tlbButtonFont.Tag = "FONT";
            this.tlbButtonFont.ToolTipText = "Cỡ chữ";
            // 
            // tlbSeparator2
            // 
            this.tlbSeparator2.Name = "tlbSeparator2";
            this.tlbSeparator2.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
            this.tlbSeparator2.Tag = "S";
            // 
            // tlbButtonUndo
            // 
            this.tlbButtonUndo.ImageIndex = 15;
            this.tlbButtonUndo.Name = "tlbButtonUndo";
            this.tlbButtonUndo.Tag = "UNDO";
            this.tlbButtonUndo.ToolTipText = "Quay lại";
            // 
            // tlbButtonREDO
            // 
            this.tlbButtonREDO.ImageIndex = 16;
            this.tlbButtonREDO.Name = "tlbButtonREDO";
            this.tlbButtonREDO.Tag = "REDO";
            this.tlbButtonREDO.ToolTipText = "Tiếp tục";
            // 
            // tlbButtonCut
            // 
            this.tlbButtonCut.ImageIndex = 4;
            this.tlbButtonCut.Name = "tlbButtonCut";
            this.tlbButtonCut.Tag = "CUT";
            this.tlbButtonCut.ToolTipText = "Cắt";
            // 
            // tlbButtonCopy
            // 
            this.tlbButtonCopy.ImageIndex = 5;
            this.tlbButtonCopy.Name = "tlbButtonCopy";
            this.tlbButtonCopy.Tag = "COPY";
            this.tlbButtonCopy.ToolTipText = "Sao chép";
            // 
            // tlbButtonPaste
            // 
            this.tlbButtonPaste.ImageIndex = 6;
            this.tlbButtonPaste.Name = "tlbButtonPaste";
            this.tlbButtonPaste.Tag = "PASTE";
            this.tlbButtonPaste.ToolTipText = "Dán";
            // 
            // tlbButtonDelete
            // 
            this.tlbButtonDelete.ImageIndex = 7;
            this.tlbButtonDelete.Name = "tlbButtonDelete";
            this.tlbButtonDelete.Tag = "DELETE";
            this.tlbButtonDelete.ToolTipText = "Xóa";
            // 
            // tlbSeparator3
            // 
            this.tlbSeparator3.Name = "tlbSeparator3";
            this.tlbSeparator3.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
            this.tlbSeparator3.Tag = "S";
            // 
            // tlbButtonBold
            // 
            this.tlbButtonBold.ImageIndex = 8;
            this.tlbButtonBold.Name = "tlbButtonBold";
            this.tlbButtonBold.Tag = "BOLD";
            this.tlbButtonBold.ToolTipText = "Chữ đậm";
            // 
            // tlbButtonItalic
            // 
            this.tlbButtonItalic.ImageIndex = 9;
            this.tlbButtonItalic.Name = "tlbButtonItalic";
            this.tlbButtonItalic.Tag = "ITALIC";
            this.tlbButtonItalic.ToolTipText = "Chữ nghiêng";
            // 
            // tlbButtonUnderline
            // 
            this.tlbButtonUnderline.ImageIndex = 10;
            this.tlbButtonUnderline.Name = "tlbButtonUnderline";
            this.tlbButtonUnderline.Tag = "UNDERLINE";
            this.tlbButtonUnderline.ToolTipText = "Chữ gạch chân";
            // 
            // tlbSeparator4
            // 
            this.tlbSeparator4.Name = "tlbSeparator4";
            this.tlbSeparator4.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
            this.tlbSeparator4.Tag = "S";
            // 
            // tlbButtonFORECL
            // 
            this.tlbButtonFORECL.ImageIndex = 19;
            this.tlbButtonFORECL.Name = "tlbButtonFORECL";
            this.tlbButtonFORECL.Tag = "FORECL";
            this.tlbButtonFORECL.ToolTipText = "Màu chữ";
            // 
            // tlbButtonBACKCL
            // 
            this.tlbButtonBACKCL.ImageIndex = 22;
            this.tlbButtonBACKCL.Name = "tlbButtonBACKCL";
            this.tlbButtonBACKCL.Tag = "BACKCL";
            this.tlbButtonBACKCL.ToolTipText = "Màu nền";
            // 
            // tlbButtonBACKCLALL
            // 
            this.tlbButtonBACKCLALL.ImageIndex = 20;
            this.tlbButtonBACKCLALL.Name = "tlbButtonBACKCLALL";
            this.tlbButtonBACKCLALL.Tag = "BACKCLALL";
            this.tlbButtonBACKCLALL.ToolTipText = "Màu nền toàn trang";
            // 
            // toolBarButton2
            // 
            this.toolBarButton2.Name = "toolBarButton2";
            this.toolBarButton2.Style = System.Windows.Forms.ToolBarButtonStyle.Separator;
            this.toolBarButton2.Tag = "S";
            // 
            // tlbButtonLeft
            // 
            this.tlbButtonLeft.ImageIndex = 11;
            this.tlbButtonLeft.Name = "tlbButtonLeft";
            this.tlbButtonLeft.Tag = "LEFT";
            this.tlbButtonLeft.ToolTipText = "Căn lề trái";
            // 
            // tlbButtonCenter
            // 
            this.tlbButtonCenter.ImageIndex = 12;
            this.tlbButtonCenter.Name = "tlbButtonCenter";
            this.tlbButtonCenter.Tag = "CENTER";
            this.tlbButtonCenter.ToolTipText = "Căn lề giữa";
            // 
            // tlbButtonRight
            // 
            this.tlbButtonRight.ImageIndex = 13;
            this.tlbButtonRight.Name = "tlbButtonRight";
            this.tlbButtonRight.Tag = "RIGHT";
            this.tlbButtonRight.ToolTipText = "Căn lề phải";
            // 
            // tlbButtonBullet
            // 
            this.tlbButtonBullet.ImageIndex = 14;
            this.tlbButtonBullet.Name = "tlbButtonBullet";
            this.tlbButtonBullet.Tag = "BULLET";
            this.tlbButtonBullet.ToolTipText = "Chừa đầu dòng";
            // 
            // VparHtmlEditor
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.WebZALBEFEN);
            this.Controls.Add(this.tlbCtrlRtf);
            this.Name = "VparHtmlEditor";
            this.Size = new System.Drawing.Size(599, 370);
            this.Load += new System.EventHandler(this.MyHtmlBox_Load);
            ((System.ComponentModel.ISupportInitialize)(this.WebZALBEFEN)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// Always compared with ToUpper(), so it must never be null. The setter and the handlers
        /// only ever store non-null values.
        /// </summary>
        private  string _designMode = "On";
        private  string _html = "";

        /// <summary>
        /// Only LoadFile assigns this field. The other methods use locals of the same name.
        /// </summary>
        mshtml.HTMLDocumentClass doc;
        private System.Windows.Forms.ImageList imagelist;
        private System.Windows.Forms.ContextMenu InsertObject;
        private System.Windows.Forms.MenuItem menuItem9;
        private System.Windows.Forms.MenuItem menuItem6;
        private System.Windows.Forms.MenuItem menuItem1;
        private System.Windows.Forms.MenuItem menuItem2;
        private System.Windows.Forms.MenuItem menuItem3;
        private System.Windows.Forms.MenuItem menuItem4;
        private System.Windows.Forms.MenuItem menuItem5;
        private System.Windows.Forms.MenuItem menuItem7;
        private System.Windows.Forms.MenuItem menuItem8;
        private System.Windows.Forms.MenuItem menuItem10;
        private System.Windows.Forms.MenuItem menuItem12;

        private System.Windows.Forms.MenuItem menuItem11;
        private System.Windows.Forms.MenuItem menuItem13;
        private System.Windows.Forms.MenuItem menuItem14;
        private System.Windows.Forms.ContextMenu FontSize;
        private System.Windows.Forms.MenuItem font1;
        private System.Windows.Forms.MenuItem font2;
        private System.Windows.Forms.MenuItem font3;
        private System.Windows.Forms.MenuItem font4;
        private System.Windows.Forms.MenuItem font5;
        private System.Windows.Forms.MenuItem font6;
        private System.Windows.Forms.OpenFileDialog openFileDialog1;
        private System.Windows.Forms.ColorDialog colorDialog1;
        private System.Windows.Forms.OpenFileDialog openFileDialog2;
        private System.Windows.Forms.ToolBar tlbCtrlRtf;
        private System.Windows.Forms.ToolBarButton tlbButtonInsert;
        private System.Windows.Forms.ToolBarButton tlbButtonNew;
        private System.Windows.Forms.ToolBarButton tlbButtonOpenfile;
        private System.Windows.Forms.ToolBarButton tlbButtonSave;
        private System.Windows.Forms.ToolBarButton toolBarButton1;
        private System.Windows.Forms.ToolBarButton tlbButtonOpen;
        private System.Windows.Forms.ToolBarButton tlbSeparator1;
        private System.Windows.Forms.ToolBarButton tlbButtonFont;
        private System.Windows.Forms.ToolBarButton tlbSeparator2;
        private System.Windows.Forms.ToolBarButton tlbButtonUndo;
        private System.Windows.Forms.ToolBarButton tlbButtonREDO;
        private System.Windows.Forms.ToolBarButton tlbButtonCut;
        private System.Windows.Forms.ToolBarButton tlbButtonCopy;
        private System.Windows.Forms.ToolBarButton tlbButtonPaste;
        private System.Windows.Forms.ToolBarButton tlbButtonDelete;
        private System.Windows.Forms.ToolBarButton tlbSeparator3;
        private System.Windows.Forms.ToolBarButton tlbButtonBold;
        private System.Windows.Forms.ToolBarButton tlbButtonItalic;
        private System.Windows.Forms.ToolBarButton tlbButtonUnderline;
        private System.Windows.Forms.ToolBarButton tlbSeparator4;
        private System.Windows.Forms.ToolBarButton tlbButtonFORECL;
        private System.Windows.Forms.ToolBarButton tlbButtonBACKCL;
        private System.Windows.Forms.ToolBarButton tlbButtonBACKCLALL;
        private System.Windows.Forms.ToolBarButton toolBarButton2;
        private System.Windows.Forms.ToolBarButton tlbButtonLeft;
        private System.Windows.Forms.ToolBarButton tlbButtonCenter;
        private System.Windows.Forms.ToolBarButton tlbButtonRight;
        private System.Windows.Forms.ToolBarButton tlbButtonBullet;

        private string _logofilename = "";
        private string _chukyfilename = "";
        private string _WebFile = "";
        public AxSHDocVw.AxWebBrowser WebZALBEFEN;
        #region Controls
        /// <summary>
        /// Gets the Windows Toolbar contained in this control. 
        /// </summary>
        [Category("Control")]
        [Description("Represents a Windows Toolbar.")]
        public ToolBar ToolBar
        {
            get { return this.tlbCtrlRtf; }
        }
       
        /// <summary>
        /// Returns the same instance as the public WebZALBEFEN field.
        /// </summary>
        public AxSHDocVw.AxWebBrowser WebBrowseZALBEFEN
        {
            get { return this.WebZALBEFEN; }
        }
        #endregion

        public string WebDesignMode
        {
            get { return _designMode; }
            set
            {
                _designMode = value;
                // Anything other than "on" in any case, including null, becomes "Off". A value
                // like "on" is kept as given. A failure to apply it to the current document is
                // ignored, and the stored mode still changes.
                if (_designMode == null || _designMode.ToUpper() != "ON") _designMode = "Off";
                try
                {
                    mshtml.HTMLDocumentClass doc = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                    doc.designMode = _designMode;
                }
                catch { }
            }
        }
        /// <summary>
        /// Returns "" when obj is null, because the null dereference is caught. The document's
        /// bgColor can be null.
        /// </summary>
        public string ObjectToString(object obj)
        {
            try
            {
                return obj.ToString();
            }
            catch { return ""; }
        }
        public string Html
        {
            get
            {
                // Returns "" inside the designer so the browser is never touched there. Only
                // bgColor and the body's inner HTML are kept. Any failure returns a fixed error
                // text instead of throwing.
                if (this.DesignMode) return "";
                try
                {
                    mshtml.HTMLDocumentClass doc = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                    if (doc == null) CreateNewDocument();
                    // Read again because the earlier cast captured the value from before
                    // CreateNewDocument ran.
                    doc = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                    _html = "<html><body bgColor=\"" + ObjectToString(doc.bgColor) + "\">" + doc.IHTMLDocument2_get_body().innerHTML + "</body></html>";
                    return _html;
                }
                catch
                {
                    return "Error get HTML text\r\nHTML Editor CRM Venus.NET\r\n©Tran Minh 2008";
                }

            }

        }
        public string LogoFilename
        {
            get { return _logofilename; }
            set { _logofilename = value; }
        }
        public string ChukyFilename
        {
            get { return _chukyfilename; }
            set { _chukyfilename = value; }
        }

        /// <summary>
        /// Read-only. It is set by CreateNewDocument() and by opening a file through
        /// openFileDialog2.
        /// </summary>
        public string WebFile
        {
            get { return _WebFile; }
        }

        private bool GetFullPath(string filename)
        {
            try
            {
                string path = System.IO.Path.GetFullPath(filename);
                // True only when the name resolves to an existing file. Invalid path characters
                // give false instead of an exception.
                if (path != null && path.Length > 0 && System.IO.File.Exists(path)) return true;
                return false;
            }
            catch
            { return false; }
        }
        /// <summary>
        /// Takes the body of the live document and turns it into HTML whose local images point at
        /// "cid:" parts added to the email. A null _email is replaced with a new one and handed
        /// back through ref. It returns "" at design time or on any failure, and the cursor is
        /// restored in both cases.
        /// </summary>
        public string GetHtmlEmbedded(ref Chilkat.Email _email)
        {
            if (this.DesignMode) return "";
            this.Cursor = Cursors.WaitCursor;
            try
            {
                if (_email == null)
                {
                    _email = new Chilkat.Email();
                    bool success = _email.UnlockComponent("YOUR_CHILKAT_UNLOCK_CODE");
                }
                mshtml.HTMLDocumentClass doc = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                if (doc == null) CreateNewDocument();
                doc = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                _html = "<html><body bgColor=\"" + ObjectToString(doc.bgColor) + "\">" + doc.IHTMLDocument2_get_body().innerHTML +
                  "<HR><H5> </SPAN></SPAN></SPAN></B><![endif]><B><a style=\"color: blue; text-decoration: underline; text-underline: single\" href=\"http://www.vendor.example\">Email này được gửi bằng Vpar</a><o:p></o:p></SPAN></B><B style=\"mso-bidi-font-weight: normal\"><SPAN lang=VI style=\"FONT-SIZE: 10pt; LINE-HEIGHT: 115%; FONT-FAMILY: Tahoma\"><o:p></H5></body></html>";
                // The first pass rewrites each local image src in the live document to a plain
                // absolute path. The body is then serialized again, so that the src strings read
                // in the second pass match the text in _html1.
                foreach (mshtml.HTMLImg im in doc.images)
                {
                    string src = im.src;
                    src = src.Replace("file:///", "");
                    src = src.Replace("%20", " ");
                    if (GetFullPath(src)) src = System.IO.Path.GetFullPath(src);
                    // Only sources that resolve to an existing local file are touched. Paths
                    // containing "http:" are always left as they are.
                    if (src != null && System.IO.File.Exists(src) && src.IndexOf("http:") < 0) im.src = src;
                }
                doc = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                _html = "<html><body bgColor=\"" + ObjectToString(doc.bgColor) + "\">" + doc.IHTMLDocument2_get_body().innerHTML +
                 "<HR><H5> </SPAN></SPAN></SPAN></B><![endif]><B><a style=\"color: blue; text-decoration: underline; text-underline: single\" href=\"http://www.vendor.example\">Email này được gửi bằng Vpar</a><o:p></o:p></SPAN></B><B style=\"mso-bidi-font-weight: normal\"><SPAN lang=VI style=\"FONT-SIZE: 10pt; LINE-HEIGHT: 115%; FONT-FAMILY: Tahoma\"><o:p></H5></body></html>";
                string _html1 = _html;
                foreach (mshtml.HTMLImg im in doc.images)
                {
                    string spath = im.src;
                    string src = im.src;
                    src = src.Replace("file:///", "");
                    src = src.Replace("%20", " ");
                    if (GetFullPath(src)) src = System.IO.Path.GetFullPath(src);
                    if (src != null && System.IO.File.Exists(src) && src.IndexOf("http:") < 0)
                    {
                        // A file used by several images is added once per image. The first Replace
                        // already rewrites every occurrence, so later content ids for the same
                        // file never appear in the markup.
                        string related = _email.AddRelatedFile(src);
                        // The browser-reported src and the plain path may both appear in the
                        // serialized markup, so both forms are replaced with the content id.
                        _html1 = _html1.Replace(spath, "cid:" + related);
                        _html1 = _html1.Replace(src, "cid:" + related);
                        im.src = src;
                    }
                }
                return _html1;
            }
            catch { this.Cursor = Cursors.Default; return ""; }
            finally { this.Cursor = Cursors.Default; }
        }
        /// <summary>
        /// Same two-pass embedding as GetHtmlEmbedded, but it always starts from a new email, adds
        /// no footer and skips the "http:" test. The result is set as the HTML body. It returns
        /// null at design time or on any failure.
        /// </summary>
        public Chilkat.Email GetEmailEmbedded()
        {
            if (this.DesignMode) return null;
            Chilkat.Email _email = new Chilkat.Email();
            bool success = _email.UnlockComponent("YOUR_CHILKAT_UNLOCK_CODE");
            this.Cursor = Cursors.WaitCursor;
            try
            {
                if (_email == null)
                {
                    _email = new Chilkat.Email();
                    success = _email.UnlockComponent("YOUR_CHILKAT_UNLOCK_CODE");
                }
               
                mshtml.HTMLDocumentClass doc = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                if (doc == null) CreateNewDocument();
                doc = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                _html = "<html><body bgColor=\"" + ObjectToString(doc.bgColor) + "\">" + doc.IHTMLDocument2_get_body().innerHTML + "</body></html>";
                foreach (mshtml.HTMLImg im in doc.images)
                {
                    string src = im.src;
                    src = src.Replace("file:///", "");
                    src = src.Replace("%20", " ");
                    if (GetFullPath(src)) src = System.IO.Path.GetFullPath(src);
                    if (System.IO.File.Exists(src)) im.src = src;
                }
                doc = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                _html = "<html><body bgColor=\"" + ObjectToString(doc.bgColor) + "\">" + doc.IHTMLDocument2_get_body().innerHTML + "</body></html>";
                string _html1 = _html;
                foreach (mshtml.HTMLImg im in doc.images)
                {
                    string spath = im.src;
                    string src = im.src;
                    src = src.Replace("file:///", "");
                    src = src.Replace("%20", " ");
                    if (GetFullPath(src)) src = System.IO.Path.GetFullPath(src);
                    if (System.IO.File.Exists(src))
                    {
                        string related = _email.AddRelatedFile(src);
                        _html1 = _html1.Replace(spath, "cid:" + related);
                        _html1 = _html1.Replace(src, "cid:" + related);
                        im.src = src;
                    }
                }
                _email.SetHtmlBody(_html1);
                return _email;
            }
            catch { this.Cursor = Cursors.Default; return null; }
            finally { this.Cursor = Cursors.Default; }


        }
        public bool FileExist(string path)
        {
            if (System.IO.File.Exists(path))
            {
                return true;
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// If the path is missing, the part from "ATTACHMENTS" on is retried under the application
        /// folder, in upper case. "D:\Old\Attachments\a.jpg" becomes
        /// "&lt;startup&gt;\ATTACHMENTS\A.JPG". A path that starts with ATTACHMENTS (position 0) is
        /// not retried. ra stays "" when nothing is found.
        /// </summary>
        public bool FileExistDoithumuc(string path, ref string ra)
        {
            ra = "";
            if (System.IO.File.Exists(path))
            {
                ra = path;
                return true;
            }
            else
            {
                string sPath = path.ToUpper();
                int iPos = sPath.IndexOf("ATTACHMENTS");
                if (iPos > 0)
                {
                    sPath = sPath.Substring(iPos);
                    sPath = Applicationpath() + "\\" + sPath;
                    if (FileExist(sPath))
                    {
                        ra = sPath;
                    }
                    return FileExist(sPath);
                }
                else
                { return false; }
            }
        }
        /// <summary>
        /// Returns the path unchanged if it is free. Otherwise a counter is added until an unused
        /// name turns up: "C:\d\img.jpg" becomes "C:\d\img1.jpg", then "img2.jpg" and so on. Each
        /// try starts from the original name. When the full path has more than one dot, for example
        /// "C:\a.b\img.jpg", the counter goes after the extension: "img.jpg1".
        /// </summary>
        public string Filename(string path)
        {
            string image_loc = path;
            string image_file = path;
            if (!FileExist(image_loc)) return image_loc;
            string[] st = new string[0];
            int i = 0;
            while (FileExist(image_loc))
            {
                i++;
                st = image_file.Split('.');
                if (st.Length == 2)
                {
                    image_loc = st[0] + i.ToString() + "." + st[1];
                }
                else if (st.Length == 1)
                    image_loc = st[0] + i.ToString();
                else
                    image_loc = image_file + i.ToString();
            }
            return image_loc;
        }
        /// <summary>
        /// Creates the folder when it is missing. It returns false only if creation throws.
        /// </summary>
        public bool DirExists(string path)
        {
            if (!System.IO.Directory.Exists(path))
            {
                try
                {
                    System.IO.Directory.CreateDirectory(path);
                }
                catch
                {
                    return false;
                }
            }
            return true;
        }
        /// <summary>
        /// Has no trailing backslash, so every caller adds "\\" itself.
        /// </summary>
        string Applicationpath()
        {
            return System.Windows.Forms.Application.StartupPath.TrimEnd('\\');
        }
        /// <summary>
        /// Replaces the file. If the old file cannot be deleted, the same file name is written in
        /// the temp folder instead. Callers must use the returned path, not the one they passed.
        /// Text is written as UTF-16 (Encoding.Unicode). Write errors propagate to the caller.
        /// </summary>
        public string SaveTextToFile(string filenamex, string savetext)
        {

            string filename = filenamex;
            string sFileName;
            if (FileExist(filename))
            {
                try
                {
                    System.IO.File.Delete(filename);
                }
                catch
                {
                    sFileName = System.IO.Path.GetFileName(filename);
                    filename = System.IO.Path.GetTempPath().TrimEnd('\\') + "\\" + sFileName;
                    filename = System.IO.Path.GetFullPath(filename);
                }
            }

            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(filename, false, System.Text.Encoding.Unicode))
            {
                sw.Write(savetext);
                sw.Close();
            }
            return filename;
        }
        /// <summary>
        /// Builds a blank page, with the logo image above a rule and the _chukyfilename image below
        /// a rule, each only if its file exists. The page is written to ATTACHMENTS\CRM_VE.HTML, or
        /// to the temp folder when that file is locked. The method navigates there and records the
        /// path in _WebFile. Errors are shown in a message box.
        /// </summary>
        public void CreateNewDocument()
        {
            try
            {
                if (this.DesignMode) return;
                string filename = Applicationpath() + "\\ATTACHMENTS\\CRM_VE.HTML";
                if (!System.IO.Directory.Exists(Applicationpath() + "\\ATTACHMENTS")) System.IO.Directory.CreateDirectory(Applicationpath() + "\\ATTACHMENTS");
                if (System.IO.File.Exists(filename))
                {
                    try
                    {
                        System.IO.File.Delete(filename);
                    }
                    catch
                    {
                        filename = System.IO.Path.GetTempPath().TrimEnd('\\') + "\\CRM_VE.HTML";
                    }
                }
                string textIn = "<HTML>\r\n<BODY bgcolor=\"#ffffff\">";
                if (_logofilename != null && _logofilename.Length > 0 && System.IO.File.Exists(_logofilename))
                {
                    textIn += "<IMG src=\"" + _logofilename + "\"><HR>";
                }
                textIn += "<P>&nbsp;</P><P>&nbsp;</P>";
                if (_chukyfilename != null && _chukyfilename.Length > 0 && System.IO.File.Exists(_chukyfilename))
                {
                    textIn += "<HR><IMG src=\"" + _chukyfilename + "\">";
                }
                textIn += "</BODY>\r\n</HTML>";
                filename = SaveTextToFile(filename, textIn);
                _WebFile = filename;
                object URLin = filename;
                object NullParam = System.Reflection.Missing.Value;
                // designMode is applied to whatever Document the control exposes right after
                // Navigate2 returns. Any exception, including a null document, goes to the message
                // box.
                WebZALBEFEN.Navigate2(ref URLin, ref NullParam, ref NullParam, ref NullParam, ref NullParam);
                mshtml.HTMLDocumentClass docx = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                docx.designMode = _designMode;
                if (_designMode.ToUpper() != "ON")
                {
                    menuItem14.Text = "Trạng thái: không chỉnh sửa";
                }
                else
                {
                    menuItem14.Text = "Trạng thái: chỉnh sửa";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error HTMLEditor");
            }
        }
        /// <summary>
        /// Stores both names first, so a later parameterless CreateNewDocument, such as the New
        /// button, reuses them. Unlike that overload, it leaves _WebFile and the menu text
        /// unchanged.
        /// </summary>
        public void CreateNewDocument(string _LogoFilename, string _ChukyFilename)
        {
            try
            {
                if (this.DesignMode) return;
                _logofilename = _LogoFilename;
                _chukyfilename = _ChukyFilename;
                if (!System.IO.Directory.Exists(Applicationpath() + "\\ATTACHMENTS")) System.IO.Directory.CreateDirectory(Applicationpath() + "\\ATTACHMENTS");
                string filename = Applicationpath() + "\\ATTACHMENTS\\CRM_VE.HTML";
                if (System.IO.File.Exists(filename))
                {
                    try
                    {
                        System.IO.File.Delete(filename);
                    }
                    catch
                    {
                        filename = System.IO.Path.GetTempPath().TrimEnd('\\') + "\\CRM_VE.HTML";
                    }
                }
                string textIn = "<HTML>\r\n<BODY bgcolor=\"#ffffff\">";
                if (_logofilename != null && _logofilename.Length > 0 && System.IO.File.Exists(_logofilename))
                {
                    textIn += "<IMG src=\"" + _logofilename + "\"><HR>";
                }
                textIn += "<P>&nbsp;</P><P>&nbsp;</P>";
                if (_chukyfilename != null && _chukyfilename.Length > 0 && System.IO.File.Exists(_chukyfilename))
                {
                    textIn += "<HR><IMG src=\"" + _chukyfilename + "\">";
                }
                textIn += "</BODY>\r\n</HTML>";
                filename = SaveTextToFile(filename, textIn);
                object URLin = filename;
                object NullParam = System.Reflection.Missing.Value;
                WebZALBEFEN.Navigate2(ref URLin, ref NullParam, ref NullParam, ref NullParam, ref NullParam);
                mshtml.HTMLDocumentClass docx = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                docx.designMode = _designMode;

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error HTMLEditor (Ln 1049)");
            }
        }
        /// <summary>
        /// Only the document's designMode is forced off. _designMode is unchanged, so the toolbar
        /// and menus still follow the stored mode. Exceptions reach the caller.
        /// </summary>
        public void LoadFile(String _path)
        {
            object NullParam = System.Reflection.Missing.Value;
            object URLin = _path;
            WebZALBEFEN.Navigate2(ref URLin, ref NullParam, ref NullParam, ref NullParam, ref NullParam);
            doc = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
            doc.designMode = "Off";
        }
        /// <summary>
        /// Writes the given markup to CRM_VE.HTML, or to the temp folder, and shows it. _WebFile is
        /// not updated, so Save still targets the previous file.
        /// </summary>
        public void LoadTemplate(string InText)
        {
            try
            {
                if (this.DesignMode) return;
                if (!System.IO.Directory.Exists(Applicationpath() + "\\ATTACHMENTS")) System.IO.Directory.CreateDirectory(Applicationpath() + "\\ATTACHMENTS");
                string filename = Applicationpath() + "\\ATTACHMENTS\\CRM_VE.HTML";
                if (System.IO.File.Exists(filename))
                {
                    try
                    {
                        System.IO.File.Delete(filename);
                    }
                    catch
                    {
                        filename = System.IO.Path.GetTempPath().TrimEnd('\\') + "\\CRM_VE.HTML";
                    }
                }
                filename = System.IO.Path.GetFullPath(filename);
                string textIn = InText;
                filename = SaveTextToFile(filename, textIn);
                object URLin = filename;
                object NullParam = System.Reflection.Missing.Value;
                WebZALBEFEN.Navigate2(ref URLin, ref NullParam, ref NullParam, ref NullParam, ref NullParam);
                mshtml.HTMLDocumentClass docx = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                docx.designMode = _designMode;

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Error HTMLEditor");
            }
        }
        /// <summary>
        /// An empty name means CRM_VE.HTML. If the existing file cannot be deleted, the temp
        /// fallback is always named CRM_VE.HTML, whatever name was given.
        /// </summary>
        public void LoadTemplate(string InText, string FileName)
        {
            try
            {
                string sFileName = FileName;
                if (sFileName == null || sFileName.Length == 0) sFileName = "CRM_VE.HTML";
                if (this.DesignMode) return;
                if (!System.IO.Directory.Exists(Applicationpath() + "\\ATTACHMENTS")) System.IO.Directory.CreateDirectory(Applicationpath() + "\\ATTACHMENTS");
                string filename = Applicationpath() + "\\ATTACHMENTS\\" + sFileName;
                filename = System.IO.Path.GetFullPath(filename);
                if (System.IO.File.Exists(filename))
                {

                    try
                    {
                        System.IO.File.Delete(filename);
                    }
                    catch
                    {
                        filename = System.IO.Path.GetTempPath().TrimEnd('\\') + "\\CRM_VE.HTML";
                    }
                }
                filename = System.IO.Path.GetFullPath(filename);

                string textIn = InText;
                filename = SaveTextToFile(filename, textIn);
                object URLin = filename;
                object NullParam = System.Reflection.Missing.Value;
                WebZALBEFEN.Navigate2(ref URLin, ref NullParam, ref NullParam, ref NullParam, ref NullParam);
                mshtml.HTMLDocumentClass docx = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                docx.designMode = _designMode;

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Error HTMLEditor");
            }
        }
        public void LoadFromHttp(string httpText)
        {
            try
            {
                if (this.DesignMode) return;

                object URLin = httpText;
                object NullParam = System.Reflection.Missing.Value;
                WebZALBEFEN.Navigate2(ref URLin, ref NullParam, ref NullParam, ref NullParam, ref NullParam);
                mshtml.HTMLDocumentClass docx = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                docx.designMode = _designMode;

            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "Error HTMLEditor");
            }
        }

        /// <summary>
        /// Picks an unused name and saves as JPEG whatever the extension. The image is disposed,
        /// and "" is returned on failure. GetFullPath runs outside the try, so an invalid path
        /// throws to the caller.
        /// </summary>
        private string SaveObjImageToFile(object obj, string _filepath)
        {
            string ImageFile = System.IO.Path.GetFullPath(_filepath);
            try
            {
                ImageFile = Filename(ImageFile);
                Image img = (Image)obj;
                img.Save(ImageFile, System.Drawing.Imaging.ImageFormat.Jpeg);
                img.Dispose();
            }
            catch { return ""; }
            return ImageFile;
        }
        private void tlbCtrlRtf_ButtonClick(object sender, ToolBarButtonClickEventArgs e)
        {
            try
            {
                mshtml.HTMLDocumentClass doc = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;

                // Dispatch depends on the Tag strings set in InitializeComponent. They are
                // compared in upper case, and a renamed Tag silently does nothing.
                object userIn = e.Button.Tag;
                string sTag = "";
                if (userIn != null) sTag = userIn.ToString();
                if (sTag == null) sTag = "";
                sTag = sTag.ToUpper();
                // Cleared so that the commands below receive a null value argument unless a case
                // sets one.
                userIn = null;
                // When editing is off, only save, new, open-file and the face of the insert button
                // still act. Every other tag returns here.
                if (_designMode.ToUpper() != "ON" && sTag != "SAVEAS" && sTag != "NEW" && sTag != "OPENFILE" && sTag != "INSERTOBJ") return;
                switch (sTag)
                {
                    case "INSERTOBJ":
                        try
                        {
                            // Clicking the face of the drop-down button inserts a rule. The menu
                            // items are handled in InsertObject_Click, which does its own mode
                            // check.
                            doc.execCommand("InsertHorizontalRule", false, userIn);

                        }
                        catch { }
                        break;
                    case "NEW":
                        // New always switches back to edit mode before rebuilding the page.
                        _designMode = "On";
                        CreateNewDocument();
                        break;
                    case "OPEN":
                        openFileDialog1.ShowDialog();
                        break;
                    case "OPENFILE":
                        openFileDialog2.ShowDialog();
                        // The file's bytes and path are kept in imgBinaryData and sPathFile before
                        // the browser navigates to it. openFileDialog2_FileOk also navigates there
                        // and sets _WebFile.
                        object Temp = openFileDialog2.FileName;
                        this.sPathFile = openFileDialog2.FileName;

                        System.IO.Stream myStream = openFileDialog2.OpenFile();
                        // A file of 2 GiB or more overflows Convert.ToInt32. Any exception in this
                        // case ends the click silently through the outer catch.
                        int FileSize = System.Convert.ToInt32(myStream.Length);
                        imgBinaryData = new byte[FileSize];
                        myStream.Read(imgBinaryData, 0, FileSize);
                        myStream.Close();
                        object NullParam = System.Reflection.Missing.Value;
                        WebZALBEFEN.Navigate2(ref Temp, ref NullParam, ref NullParam, ref NullParam, ref NullParam);
                        break;
                    case "SAVEAS":
                        // Saves against _WebFile. Only CreateNewDocument() and
                        // openFileDialog2_FileOk change it.
                        doc.execCommand("SaveAs", false, _WebFile);
                        break;
                    case "FONT":
                        try
                        {
                            // The face of the font button applies size 6, the same as the last
                            // drop-down item.
                            doc.execCommand("FontSize", false, 6);
                        }
                        catch { }
                        break;

                    case "FORECL":

                        colorDialog1.Color = Color.Black;
                        if (colorDialog1.ShowDialog() == DialogResult.OK)
                        {
                            // ColorTranslator.ToHtml gives an HTML colour string such as
                            // "#FF8000".
                            userIn = System.Drawing.ColorTranslator.ToHtml(colorDialog1.Color);
                            doc.execCommand("ForeColor", false, userIn);
                        }

                        break;
                    case "BACKCL":

                        colorDialog1.Color = Color.White;
                        if (colorDialog1.ShowDialog() == DialogResult.OK)
                        {
                            userIn = System.Drawing.ColorTranslator.ToHtml(colorDialog1.Color);
                            doc.execCommand("BackColor", false, userIn);
                        }
                        break;
                    case "BACKCLALL":

                        colorDialog1.Color = Color.White;
                        if (colorDialog1.ShowDialog() == DialogResult.OK)
                        {
                            userIn = System.Drawing.ColorTranslator.ToHtml(colorDialog1.Color);
                            // Sets the page colour, which Html and the embedding methods copy onto
                            // the rebuilt body tag.
                            doc.bgColor = userIn;
                        }
                        break;

                    case "BOLD":
                        doc.execCommand("Bold", false, userIn);
                        break;

                    case "ITALIC":
                        doc.execCommand("Italic", false, userIn);
                        break;

                    case "UNDERLINE":
                        doc.execCommand("Underline", false, userIn);
                        break;

                    case "UNDO":
                        doc.execCommand("Undo", false, userIn);
                        break;


                    case "REDO":
                        doc.execCommand("Redo", false, userIn);
                        break;


                    case "CUT":
                        doc.execCommand("Cut", false, userIn);
                        break;


                    case "COPY":
                        doc.execCommand("Copy", false, userIn);
                        break;


                    case "PASTE":
                        try
                        {
                            System.Windows.Forms.IDataObject iData = Clipboard.GetDataObject();
                            if (iData.GetDataPresent(DataFormats.Bitmap))
                            {
                                Bitmap currentImage = (Bitmap)iData.GetData(DataFormats.Bitmap);
                                // Pasted bitmaps go to ATTACHMENTS, named with a 12-hour
                                // day/hour/minute/second stamp: 14:05:09 on the 3rd gives
                                // "03020509.jpg". Names from the same second, or twelve hours
                                // apart, collide, and SaveObjImageToFile then adds a counter.
                                string sImageFile = Applicationpath() + "\\ATTACHMENTS\\" + System.DateTime.Now.ToString("ddhhmmss") + ".jpg";
                                sImageFile = SaveObjImageToFile(currentImage, sImageFile);
                                if (sImageFile.Length > 0 && System.IO.File.Exists(sImageFile))
                                {
                                    userIn = sImageFile;
                                    doc.execCommand("InsertImage", false, userIn);
                                }
                            }
                            else doc.execCommand("Paste", false, userIn);
                        }
                        catch
                        {
                            // Any failure while reading or saving the clipboard image falls back
                            // to the editor's own Paste.
                            userIn = null;
                            doc.execCommand("Paste", false, userIn);
                        }
                        break;


                    case "DELETE":
                        doc.execCommand("Delete", false, userIn);
                        break;


                    case "LEFT":
                        doc.execCommand("JustifyLeft", false, userIn);
                        break;

                    case "RIGHT":
                        doc.execCommand("JustifyRight", false, userIn);
                        break;

                    case "CENTER":
                        doc.execCommand("JustifyCenter", false, userIn);
                        break;

                    case "BULLET":
                        // Runs Indent, not a list command.
                        doc.execCommand("Indent", false, userIn);
                        break;

                    case "":
                        break;
                    default:
                        break;

                }
            }
            catch { }
        }
        /// <summary>
        /// Ignores the edit mode. It does nothing when the argument or the document is null.
        /// </summary>
        public void Paste(object _pasteIn)
        {
            try
            {
                mshtml.HTMLDocumentClass doc = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                object userIn = _pasteIn;
                if (userIn == null || doc == null) return;
                doc.execCommand("Paste", false, userIn);
            }
            catch { }
        }
        private void fontX_Click(object sender, System.EventArgs e)
        {
            if (this.DesignMode || _designMode.ToUpper() != "ON") return;
            MenuItem menu = (MenuItem)sender;
            // The size comes from the item's position, not its name. Index 0 gives size 1 and
            // index 5 gives size 6, so reordering the menu changes the sizes.
            string fontx = (menu.Index + 1).ToString();
            if (fontx == null) return;
            fontx = fontx.Replace("font", "");
            if (fontx.Length < 1) return;
            try
            {
                mshtml.HTMLDocumentClass doc = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                int fonts = Convert.ToInt32(fontx);
                doc.execCommand("FontSize", false, fonts);
            }
            catch { }
        }

        /// <summary>
        /// Builds the first document at run time only, so the designer never touches the browser.
        /// </summary>
        private void MyHtmlBox_Load(object sender, System.EventArgs e)
        {
            if (!this.DesignMode)
            {
                CreateNewDocument();
                if (_designMode.ToUpper() != "ON")
                {
                    menuItem14.Text = "Trạng thái: không chỉnh sửa";
                }
                else
                {
                    menuItem14.Text = "Trạng thái: chỉnh sửa";
                }

            }
        }

        /// <summary>
        /// In edit mode the chosen file is inserted as an image. Otherwise the browser navigates to
        /// the file itself.
        /// </summary>
        private void openFileDialog1_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                if (_designMode.ToUpper() == "ON")
                {
                    object Temp = openFileDialog1.FileName;
                    mshtml.HTMLDocumentClass doc = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                    doc.execCommand("InsertImage", false, Temp);
                }
                else
                {
                    object Temp = openFileDialog1.FileName;
                    object NullParam = System.Reflection.Missing.Value;
                    WebZALBEFEN.Navigate2(ref Temp, ref NullParam, ref NullParam, ref NullParam, ref NullParam);
                    mshtml.HTMLDocumentClass docx = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                    docx.designMode = _designMode;
                }
            }
            catch { }
        }

        /// <summary>
        /// Items are matched by reference, so one handler serves the whole menu. menuItem11 opens
        /// the image dialog, whose FileOk inserts the image.
        /// </summary>
        private void InsertObject_Click(object sender, System.EventArgs e)
        {
            if (this.DesignMode || _designMode.ToUpper() != "ON")
            {
                return;
            }
            try
            {
                object userIn = null;
                mshtml.HTMLDocumentClass doc = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                MenuItem menu = (MenuItem)sender;

                if (menu == menuItem1)
                {
                    doc.execCommand("InsertIFrame", false, userIn);
                }
                else if (menu == menuItem2)
                {
                    doc.execCommand("InsertInputButton", false, userIn);
                }
                else if (menu == menuItem3)
                {
                    doc.execCommand("InsertInputCheckbox", false, userIn);
                }
                else if (menu == menuItem4)
                {
                    doc.execCommand("InsertInputRadio", false, userIn);
                }
                else if (menu == menuItem5)
                {
                    doc.execCommand("InsertInputText", false, userIn);
                }
                else if (menu == menuItem6)
                {
                    doc.execCommand("InsertMarquee", false, userIn);
                }
                else if (menu == menuItem7)
                {
                    doc.execCommand("InsertSelectListbox", false, userIn);
                }
                else if (menu == menuItem8)
                {
                    doc.execCommand("InsertTextArea", false, userIn);
                }
                else if (menu == menuItem9)
                {
                    doc.execCommand("InsertHorizontalRule", false, userIn);
                }
                else if (menu == menuItem10)
                {
                    doc.execCommand("CreateLink", false, userIn);
                }
                else if (menu == menuItem12)
                {
                    doc.execCommand("Unlink", false, userIn);
                }
                else if (menu == menuItem11)
                {
                    openFileDialog1.ShowDialog();

                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }
        }

        private void WebZALBEFEN_CommandStateChange(object sender, AxSHDocVw.DWebBrowserEvents2_CommandStateChangeEvent e)
        {

        }

        private void openFileDialog2_FileOk(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                _WebFile = openFileDialog2.FileName;
                object Temp = openFileDialog2.FileName;
                object NullParam = System.Reflection.Missing.Value;
                WebZALBEFEN.Navigate2(ref Temp, ref NullParam, ref NullParam, ref NullParam, ref NullParam);
                mshtml.HTMLDocumentClass docx = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                docx.designMode = _designMode;
            }
            catch { }
        }

        /// <summary>
        /// Toggles between exactly "On" and "Off" and keeps the menu text in step, even if there is
        /// no document to update.
        /// </summary>
        private void menuItem14_Click(object sender, System.EventArgs e)
        {

            if (_designMode.ToUpper() != "ON")
            {
                _designMode = "On";
                menuItem14.Text = "Trạng thái: chỉnh sửa";
            }
            else
            {
                _designMode = "Off";
                menuItem14.Text = "Trạng thái: không chỉnh sửa";
            }
            try
            {
                mshtml.HTMLDocumentClass docx = WebZALBEFEN.Document as mshtml.HTMLDocumentClass;
                docx.designMode = _designMode;
            }
            catch { }
        }

        /// <summary>
        /// Forwards focus into the browser control when the user control is entered.
        /// </summary>
        private void WebZALBEFEN_Enter(object sender, System.EventArgs e)
        {
            try { WebZALBEFEN.Focus(); }
            catch { }
        }

    }
}
