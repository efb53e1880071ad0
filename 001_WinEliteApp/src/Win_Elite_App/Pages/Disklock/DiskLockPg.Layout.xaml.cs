/*
 * Builds the disk-lock page's whole visual tree in code and wires every control to the handlers of
 * this partial class. InitializeComponent creates mainGrid and adds one grid per screen to it:
 * drive selection, no device, set, unlock, change and remove password, model selection, e-mail
 * binding, forgotten password, code entry and e-mail check. All of these share mainGrid's one
 * cell. Add places each child of a screen grid in its own row. The fields assigned here are the
 * page's only handles on its controls, so InitializeComponent must run before any handler uses
 * them.
 */
using FirstFloor.ModernUI.Windows.Controls;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Win_Elite_App.Pages.Disklock
{
    public partial class DiskLockPg : UserControl
    {
        #region Layout

        /// <summary>
        /// Every screen grid is attached to mainGrid before its first child is added. Add checks
        /// Parent == mainGrid, so a child added earlier would get no row and would overlap the
        /// others.
        /// </summary>
        internal Grid mainGrid, FirstGrid, FirmwareUpdateGrid, DeviceInsertGrid, disklockGrid, SetPWGrid, LockedGrid,
            UnLockPWGrid, ModifyPWGrid, DisablePWGrid, GoogleUnbindLine, ASMHintGrid, EmailAuthGrid, ForgetPWGrid,
            ValidationGrid, EmailCheckGrid;

        internal StackPanel SecurityPanel, OptionStkPanel, SetBtnStkPanel, ChangeBtnStkPanel, HintPanel;

        internal Border BorderImgDisk;

        internal ListView DriveListBox;

        /// <summary>
        /// The plain, ESD and Lock images are added next to each other in the same panel or grid.
        /// </summary>
        internal Image DiskImage, DeviceLock, fwInfo, DiskStatusImg, DiskStatusImgESD, DiskStatusImgLock,
            DiskUnlockImg, DiskUnlockImgESD, DiskUnlockImgLock, DiskUnlockPWImg, DiskUnlockPWImgESD, DiskUnlockPWImgUnlock,
            ModifyImage, ModifyImageESD, ModifyImageLock, DisableImage, DisableImageESD, ShowModel,
            SelectModel1, SelectModel2, SelectModel3, SelectModel4, SelectModel5,
            EmailImg1, EmailImg_ForgetPW, EmailImgCheck;

        internal TextBlock DeviceTextTitle, DeviceText, FirmwareUpdateTitle, FirmwareUpdateNotSupportTitle, TBDiskLetter, TBDiskLabel,
            PasswordsMatch, CharLimiteMsgTxBlk, HintText, TBDiskLetter_LockPg, TBDiskLabel_LockPg,
            GoogleUnlockMessage, CharLimiteMsgTxBlkUnlockPW, UnlockHintText, MsgTxForgetPW, TBDiskLetter_UnLockPg, TBDiskLabel_UnLockPg,
            PasswordsMatchModifyPW, CharLimiteMsgTxBlkModifyPW,
            GoogleUnbindMessage, CharLimiteMsgTxBlkDisablePW, UnlockHintTextDisable, tbDLetter, tbDLabel, GoogleUnbindText,
            Model1Text, Model2Text, Model3Text, Model4Text, Model5Text,
            ValidationTitle_ForgetPW, ValidationTitle1;

        internal Label UnlockHintTitle, UnlockHintTitleDisable, CountDownLabel_ForgetPW, CountDownLabel;

        internal TextBox PWBoxText, ConfirmPWBoxText, LockHint, PWBoxTextUnlockPW, PWBoxTextOriginModifyPW, PWBoxTextModifyPW,
            ConfirmPWBoxTextModifyPW, PWBoxTextDisablePW, emailAdr,
            Validationcode1_ForgetPW, Validationcode2_ForgetPW, Validationcode3_ForgetPW,
            Validationcode4_ForgetPW, Validationcode5_ForgetPW, Validationcode6_ForgetPW,
            Validationcode1, Validationcode2, Validationcode3, Validationcode4, Validationcode5, Validationcode6,
            emailAdrCheck;

        /// <summary>
        /// PWBoxDisablePW, PWBoxTextDisablePW and CBPWBoxDisablePW use the same handlers as PWBox,
        /// PWBoxText and CBPWBox, so those handlers run for both screens.
        /// </summary>
        internal PasswordBox PWBox, ConfirmPWBox, PWBoxUnlockPW, PWBoxOriginModifyPW, PWBoxModifyPW, ConfirmPWBoxModifyPW, PWBoxDisablePW;

        internal CheckBox CBPWBox, CBConfirmPWBox, CBPWBoxUnlockPW, UnlockWithDisable, CBPWBoxOriginModifyPW, CBPWBoxModifyPW,
            CBConfirmPWBoxModifyPW, CBPWBoxDisablePW;

        /// <summary>
        /// The Back buttons are created inline and never stored. ReScanDrive and ReScanDrive1 share
        /// one Click handler, as do SetPWBtn and LockButton, and ButtonSkip and
        /// ButtonSkipValidationGrid.
        /// </summary>
        internal Button ReScanDrive, LeftButton, RightButton, ReScanDrive1, ReturnBtn, SetPWBtn, ResetPWBtn, RemovePWBtn, LockButton,
            ButtonGoUnlockPW, ButtonGoModifyPW, ButtonGoRemovePW, UnlockHintCloseButton, UnlockHintOpenButton,
            ButtonGoogleUnlockPW, ButtonUnlockPW, ButtonForgetPW, ButtonModifyPW,
            UnlockHintCloseButtonDisable, UnlockHintOpenButtonDisable, ButtonGoogleUnbind, ButtonDisablePW,
            ASMLeftButton, ASMRightButton, ButtonSkip, sendBtn, ResendBtn_ForgetPW, ResendBtn, ButtonSkipValidationGrid, ButtonEmailCheck;

        /// <summary>
        /// The ring is added to mainGrid last, so it draws above every screen grid in the shared
        /// cell.
        /// </summary>
        internal ModernProgressRing deviceRing;

        /// <summary>
        /// Returns the child so that creation, attachment and field assignment fit one expression.
        /// Adding an element that already has a parent throws. A child of a page grid (a grid in
        /// mainGrid) gets an Auto row of its own below the earlier ones, so none covers another;
        /// mainGrid and nested grids keep their children in their one cell.
        /// </summary>
        private T Add<T>(Panel parent, T child) where T : UIElement
        {
            Grid page = parent as Grid;
            // mainGrid's own Parent is null at this point, so its children stay in its single
            // cell. A grid nested in a screen grid also fails the check, for example diskImageGrid
            // inside BorderImgDisk.
            if (page != null && page.Parent == mainGrid)
            {
                page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                // Count - 1 is the index of the row just added. For example, SetPWGrid's third
                // child makes three rows and goes into row 2.
                Grid.SetRow(child, page.RowDefinitions.Count - 1);
            }
            parent.Children.Add(child);
            return child;
        }

        /// <summary>
        /// One box of a six-digit code: it holds one character and is registered under its name,
        /// which the code handlers read to find the next and previous box.
        /// </summary>
        private TextBox CodeBox(Panel parent, string name)
        {
            TextBox box = Add(parent, new TextBox { Name = name, MaxLength = 1 });
            // This needs the NameScope that InitializeComponent sets first. Registering the same
            // name twice throws.
            RegisterName(name, box);
            return box;
        }

        private void InitializeComponent()
        {
            NameScope.SetNameScope(this, new NameScope());
            mainGrid = new Grid();
            mainGrid.Unloaded += mainGrid_Unloaded;

            // drive selection
            FirstGrid = Add(mainGrid, new Grid());
            DeviceTextTitle = Add(FirstGrid, new TextBlock());
            ReScanDrive = Add(FirstGrid, new Button());
            ReScanDrive.Content = Win_Elite_App.Resources.Resources.LRescanDrive;
            ReScanDrive.Click += ReScanDrive_Click;
            DeviceText = Add(FirstGrid, new TextBlock());
            DriveListBox = Add(FirstGrid, new ListView());
            DriveListBox.SelectionChanged += SelectDrive_Change;
            FirmwareUpdateGrid = Add(FirstGrid, new Grid());
            FirmwareUpdateTitle = Add(FirmwareUpdateGrid, new TextBlock());
            FirmwareUpdateTitle.MouseLeftButtonUp += UpdateTitle_MouseLeftButtonUp;
            FirmwareUpdateNotSupportTitle = Add(FirmwareUpdateGrid, new TextBlock());
            LeftButton = Add(FirstGrid, new Button());
            LeftButton.Content = Win_Elite_App.Resources.Resources.LPrevious;
            LeftButton.Click += LeftButton_Click;
            BorderImgDisk = Add(FirstGrid, new Border());
            Grid diskImageGrid = new Grid();
            BorderImgDisk.Child = diskImageGrid;
            DiskImage = Add(diskImageGrid, new Image());
            DiskImage.Loaded += DiskImage_Loaded;
            DiskImage.Unloaded += DiskImage_Unloaded;
            DiskImage.MouseEnter += Image_MouseEnter;
            DiskImage.MouseLeave += Image_MouseLeave;
            DiskImage.MouseLeftButtonUp += Image_Device_click;
            DeviceLock = Add(diskImageGrid, new Image());
            DeviceLock.Unloaded += DiskImage_Unloaded;
            DeviceLock.MouseEnter += Image_MouseEnter;
            DeviceLock.MouseLeave += Image_MouseLeave;
            DeviceLock.MouseLeftButtonUp += Image_Device_click;
            RightButton = Add(FirstGrid, new Button());
            RightButton.Content = Win_Elite_App.Resources.Resources.LNext;
            RightButton.Click += RightButton_Click;
            TBDiskLetter = Add(FirstGrid, new TextBlock());
            TBDiskLetter.MouseEnter += Image_MouseEnter;
            TBDiskLetter.MouseLeftButtonUp += Image_Device_click;
            TBDiskLabel = Add(FirstGrid, new TextBlock());
            TBDiskLabel.MouseEnter += Image_MouseEnter;
            TBDiskLabel.MouseLeftButtonUp += Image_Device_click;

            // no device inserted
            DeviceInsertGrid = Add(mainGrid, new Grid());
            ReScanDrive1 = Add(DeviceInsertGrid, new Button());
            ReScanDrive1.Content = Win_Elite_App.Resources.Resources.LRescanDrive;
            ReScanDrive1.Click += ReScanDrive_Click;

            disklockGrid = Add(mainGrid, new Grid());
            fwInfo = Add(disklockGrid, new Image());
            fwInfo.MouseEnter += FwInfo_MouseEnter;
            fwInfo.MouseLeave += FwInfo_MouseLeave;
            fwInfo.MouseLeftButtonUp += FwInfo_MouseLeftButtonUp;

            // set password
            SetPWGrid = Add(mainGrid, new Grid());
            ReturnBtn = Add(SetPWGrid, new Button());
            ReturnBtn.Content = Win_Elite_App.Resources.Resources.LBack;
            ReturnBtn.Click += ReturnBtn_Click;
            SecurityPanel = Add(SetPWGrid, new StackPanel());
            DiskStatusImg = Add(SecurityPanel, new Image());
            DiskStatusImgESD = Add(SecurityPanel, new Image());
            DiskStatusImgLock = Add(SecurityPanel, new Image());
            OptionStkPanel = Add(SetPWGrid, new StackPanel());
            PWBox = Add(OptionStkPanel, new PasswordBox());
            PWBox.PasswordChanged += PWBox_PasswordChanged;
            PWBoxText = Add(OptionStkPanel, new TextBox());
            PWBoxText.TextChanged += PWBoxText_TextChanged;
            CBPWBox = Add(OptionStkPanel, new CheckBox());
            CBPWBox.Checked += ShowPasswordCharsCheckBox_Checked;
            CBPWBox.Unchecked += ShowPasswordCharsCheckBox_Unchecked;
            ConfirmPWBox = Add(OptionStkPanel, new PasswordBox());
            ConfirmPWBox.PasswordChanged += ConfirmPWBox_PasswordChanged;
            ConfirmPWBox.AddHandler(CommandManager.PreviewExecutedEvent, new ExecutedRoutedEventHandler(ConfirmPWBoxText_PreviewExecuted));
            ConfirmPWBoxText = Add(OptionStkPanel, new TextBox());
            ConfirmPWBoxText.AddHandler(CommandManager.PreviewExecutedEvent, new ExecutedRoutedEventHandler(ConfirmPWBoxText_PreviewExecuted));
            ConfirmPWBoxText.TextChanged += ConfirmPWBoxText_TextChanged;
            CBConfirmPWBox = Add(OptionStkPanel, new CheckBox());
            CBConfirmPWBox.Checked += ShowConfirmPasswordCharsCheckBox_Checked;
            CBConfirmPWBox.Unchecked += ShowConfirmPasswordCharsCheckBox_Unchecked;
            PasswordsMatch = Add(OptionStkPanel, new TextBlock());
            CharLimiteMsgTxBlk = Add(OptionStkPanel, new TextBlock());
            LockHint = Add(OptionStkPanel, new TextBox());
            HintText = Add(OptionStkPanel, new TextBlock());
            SetBtnStkPanel = Add(SetPWGrid, new StackPanel());
            SetPWBtn = Add(SetBtnStkPanel, new Button());
            SetPWBtn.Content = Win_Elite_App.Resources.Resources.LSetPW;
            SetPWBtn.Click += SetPWBtn_Click_1;
            ChangeBtnStkPanel = Add(SetPWGrid, new StackPanel());
            ResetPWBtn = Add(ChangeBtnStkPanel, new Button());
            ResetPWBtn.Content = Win_Elite_App.Resources.Resources.LChangePW;
            ResetPWBtn.Click += ResetPWBtn_Click_1;
            RemovePWBtn = Add(ChangeBtnStkPanel, new Button());
            RemovePWBtn.Content = Win_Elite_App.Resources.Resources.LRemovePW;
            RemovePWBtn.Click += RemovePWBtn_Click_1;
            TBDiskLetter_LockPg = Add(SetPWGrid, new TextBlock());
            TBDiskLabel_LockPg = Add(SetPWGrid, new TextBlock());
            LockButton = Add(SetPWGrid, new Button());
            LockButton.Content = Win_Elite_App.Resources.Resources.LLock_Disk;
            LockButton.Click += SetPWBtn_Click_1;

            // locked drive
            LockedGrid = Add(mainGrid, new Grid());
            Add(LockedGrid, new Button { Content = Win_Elite_App.Resources.Resources.LBack }).Click += ReturnBtn_Click;
            DiskUnlockImg = Add(LockedGrid, new Image());
            DiskUnlockImgESD = Add(LockedGrid, new Image());
            DiskUnlockImgLock = Add(LockedGrid, new Image());
            ButtonGoUnlockPW = Add(LockedGrid, new Button());
            ButtonGoUnlockPW.Content = Win_Elite_App.Resources.Resources.LUnLock_Disk;
            ButtonGoUnlockPW.Click += ButtonGoUnlockPW_Click;
            ButtonGoModifyPW = Add(LockedGrid, new Button());
            ButtonGoModifyPW.Content = Win_Elite_App.Resources.Resources.LChangePW;
            ButtonGoModifyPW.Click += ButtonGoModifyPW_Click;
            ButtonGoRemovePW = Add(LockedGrid, new Button());
            ButtonGoRemovePW.Content = Win_Elite_App.Resources.Resources.LRemovePW;
            ButtonGoRemovePW.Click += ButtonGoRemovePW_Click;

            // unlock
            UnLockPWGrid = Add(mainGrid, new Grid());
            Add(UnLockPWGrid, new Button { Content = Win_Elite_App.Resources.Resources.LBack }).Click += ReturnBtn_Click;
            DiskUnlockPWImg = Add(UnLockPWGrid, new Image());
            DiskUnlockPWImgESD = Add(UnLockPWGrid, new Image());
            DiskUnlockPWImgUnlock = Add(UnLockPWGrid, new Image());
            GoogleUnlockMessage = Add(UnLockPWGrid, new TextBlock());
            PWBoxUnlockPW = Add(UnLockPWGrid, new PasswordBox());
            PWBoxUnlockPW.PasswordChanged += PWBoxUnlock_PasswordChanged;
            PWBoxTextUnlockPW = Add(UnLockPWGrid, new TextBox());
            PWBoxTextUnlockPW.TextChanged += PWBoxTextUnlock_TextChanged;
            CBPWBoxUnlockPW = Add(UnLockPWGrid, new CheckBox());
            CBPWBoxUnlockPW.Checked += ShowUnlockPasswordCharsCheckBox_Checked;
            CBPWBoxUnlockPW.Unchecked += ShowUnlockPasswordCharsCheckBox_Unchecked;
            CharLimiteMsgTxBlkUnlockPW = Add(UnLockPWGrid, new TextBlock());
            UnlockWithDisable = Add(UnLockPWGrid, new CheckBox());
            UnlockHintTitle = Add(UnLockPWGrid, new Label());
            UnlockHintTitle.MouseDown += HintTitle_Clicked;
            UnlockHintCloseButton = Add(UnLockPWGrid, new Button());
            UnlockHintCloseButton.Content = Win_Elite_App.Resources.Resources.LShowHint;
            UnlockHintCloseButton.Click += UnlockHintClose_Click;
            UnlockHintOpenButton = Add(UnLockPWGrid, new Button());
            UnlockHintOpenButton.Content = Win_Elite_App.Resources.Resources.LHideHint;
            UnlockHintOpenButton.Click += UnlockHintOpen_Click;
            UnlockHintText = Add(UnLockPWGrid, new TextBlock());
            MsgTxForgetPW = Add(UnLockPWGrid, new TextBlock());
            MsgTxForgetPW.MouseEnter += unlockInfo_MouseEnter;
            MsgTxForgetPW.MouseLeave += unlockInfo_MouseLeave;
            MsgTxForgetPW.MouseLeftButtonUp += unlockInfo_MouseLeftButtonUp;
            TBDiskLetter_UnLockPg = Add(UnLockPWGrid, new TextBlock());
            TBDiskLabel_UnLockPg = Add(UnLockPWGrid, new TextBlock());
            ButtonGoogleUnlockPW = Add(UnLockPWGrid, new Button());
            ButtonGoogleUnlockPW.Content = Win_Elite_App.Resources.Resources.LGoogleUnlock_Disk;
            ButtonGoogleUnlockPW.Click += ButtonGoogleUnlockPW_Click;
            ButtonUnlockPW = Add(UnLockPWGrid, new Button());
            ButtonUnlockPW.Content = Win_Elite_App.Resources.Resources.UnlockPW;
            ButtonUnlockPW.Click += ButtonUnlockPW_Click;
            ButtonForgetPW = Add(UnLockPWGrid, new Button());
            ButtonForgetPW.Content = Win_Elite_App.Resources.Resources.LForgotPW;
            ButtonForgetPW.Click += ButtonForgetPW_Click;

            // change password
            ModifyPWGrid = Add(mainGrid, new Grid());
            Add(ModifyPWGrid, new Button { Content = Win_Elite_App.Resources.Resources.LBack }).Click += ReturnBtn_Click;
            ModifyImage = Add(ModifyPWGrid, new Image());
            ModifyImageESD = Add(ModifyPWGrid, new Image());
            ModifyImageLock = Add(ModifyPWGrid, new Image());
            PWBoxOriginModifyPW = Add(ModifyPWGrid, new PasswordBox());
            PWBoxOriginModifyPW.PasswordChanged += PWBoxOriginModify_PasswordChanged;
            PWBoxTextOriginModifyPW = Add(ModifyPWGrid, new TextBox());
            PWBoxTextOriginModifyPW.TextChanged += PWBoxTextOriginModify_TextChanged;
            CBPWBoxOriginModifyPW = Add(ModifyPWGrid, new CheckBox());
            CBPWBoxOriginModifyPW.Checked += ShowOriginModifyPasswordCharsCheckBox_Checked;
            CBPWBoxOriginModifyPW.Unchecked += ShowOriginModifyPasswordCharsCheckBox_Unchecked;
            PWBoxModifyPW = Add(ModifyPWGrid, new PasswordBox());
            PWBoxModifyPW.PasswordChanged += PWBoxModify_PasswordChanged;
            PWBoxTextModifyPW = Add(ModifyPWGrid, new TextBox());
            PWBoxTextModifyPW.TextChanged += PWBoxTextModify_TextChanged;
            CBPWBoxModifyPW = Add(ModifyPWGrid, new CheckBox());
            CBPWBoxModifyPW.Checked += ShowModifyPasswordCharsCheckBox_Checked;
            CBPWBoxModifyPW.Unchecked += ShowModifyPasswordCharsCheckBox_Unchecked;
            ConfirmPWBoxModifyPW = Add(ModifyPWGrid, new PasswordBox());
            ConfirmPWBoxModifyPW.PasswordChanged += ConfirmPWBoxModify_PasswordChanged;
            ConfirmPWBoxTextModifyPW = Add(ModifyPWGrid, new TextBox());
            ConfirmPWBoxTextModifyPW.TextChanged += ConfirmPWBoxTextModify_TextChanged;
            CBConfirmPWBoxModifyPW = Add(ModifyPWGrid, new CheckBox());
            CBConfirmPWBoxModifyPW.Checked += ShowModifyConfirmPasswordCharsCheckBox_Checked;
            CBConfirmPWBoxModifyPW.Unchecked += ShowModifyConfirmPasswordCharsCheckBox_Unchecked;
            PasswordsMatchModifyPW = Add(ModifyPWGrid, new TextBlock());
            CharLimiteMsgTxBlkModifyPW = Add(ModifyPWGrid, new TextBlock());
            ButtonModifyPW = Add(ModifyPWGrid, new Button());
            ButtonModifyPW.Content = Win_Elite_App.Resources.Resources.LChangePW;
            ButtonModifyPW.Click += ButtonModifyPW_Click;

            // remove password
            DisablePWGrid = Add(mainGrid, new Grid());
            Add(DisablePWGrid, new Button { Content = Win_Elite_App.Resources.Resources.LBack }).Click += ReturnBtn_Click;
            DisableImage = Add(DisablePWGrid, new Image());
            DisableImageESD = Add(DisablePWGrid, new Image());
            GoogleUnbindMessage = Add(DisablePWGrid, new TextBlock());
            PWBoxDisablePW = Add(DisablePWGrid, new PasswordBox());
            PWBoxDisablePW.PasswordChanged += PWBox_PasswordChanged;
            PWBoxTextDisablePW = Add(DisablePWGrid, new TextBox());
            PWBoxTextDisablePW.TextChanged += PWBoxText_TextChanged;
            CBPWBoxDisablePW = Add(DisablePWGrid, new CheckBox());
            CBPWBoxDisablePW.Checked += ShowPasswordCharsCheckBox_Checked;
            CBPWBoxDisablePW.Unchecked += ShowPasswordCharsCheckBox_Unchecked;
            CharLimiteMsgTxBlkDisablePW = Add(DisablePWGrid, new TextBlock());
            UnlockHintTitleDisable = Add(DisablePWGrid, new Label());
            UnlockHintTitleDisable.MouseDown += DisalbeHintTitle_Clicked;
            UnlockHintCloseButtonDisable = Add(DisablePWGrid, new Button());
            UnlockHintCloseButtonDisable.Content = Win_Elite_App.Resources.Resources.LShowHint;
            UnlockHintCloseButtonDisable.Click += UnlockHintClose_ClickDisable;
            UnlockHintOpenButtonDisable = Add(DisablePWGrid, new Button());
            UnlockHintOpenButtonDisable.Content = Win_Elite_App.Resources.Resources.LHideHint;
            UnlockHintOpenButtonDisable.Click += UnlockHintOpen_ClickDisable;
            UnlockHintTextDisable = Add(DisablePWGrid, new TextBlock());
            tbDLetter = Add(DisablePWGrid, new TextBlock());
            tbDLabel = Add(DisablePWGrid, new TextBlock());
            GoogleUnbindText = Add(DisablePWGrid, new TextBlock());
            ButtonGoogleUnbind = Add(DisablePWGrid, new Button());
            ButtonGoogleUnbind.Content = Win_Elite_App.Resources.Resources.LGoogleUnbind;
            ButtonGoogleUnbind.Click += ButtonGoogleUnbind_Click;
            GoogleUnbindLine = Add(DisablePWGrid, new Grid());
            ButtonDisablePW = Add(DisablePWGrid, new Button());
            ButtonDisablePW.Content = Win_Elite_App.Resources.Resources.LRemovePW;
            ButtonDisablePW.Click += ButtonDisablePW_Click;

            // model selection
            ASMHintGrid = Add(mainGrid, new Grid());
            Add(ASMHintGrid, new Button { Content = Win_Elite_App.Resources.Resources.LBack }).Click += ReturnBtn_Click;
            ShowModel = Add(ASMHintGrid, new Image());
            HintPanel = Add(ASMHintGrid, new StackPanel());
            Model1Text = Add(HintPanel, new TextBlock());
            Model1Text.MouseEnter += text_select1;
            Model2Text = Add(HintPanel, new TextBlock());
            Model2Text.MouseEnter += text_select2;
            Model3Text = Add(HintPanel, new TextBlock());
            Model3Text.MouseEnter += text_select3;
            Model4Text = Add(HintPanel, new TextBlock());
            Model4Text.MouseEnter += text_select4;
            Model5Text = Add(HintPanel, new TextBlock());
            Model5Text.MouseEnter += text_select5;
            ASMLeftButton = Add(ASMHintGrid, new Button());
            ASMLeftButton.Content = Win_Elite_App.Resources.Resources.LPrevious;
            ASMLeftButton.Click += ASMLeftButton_Click;
            ASMRightButton = Add(ASMHintGrid, new Button());
            ASMRightButton.Content = Win_Elite_App.Resources.Resources.LNext;
            ASMRightButton.Click += ASMRightButton_Click;
            SelectModel1 = Add(ASMHintGrid, new Image());
            SelectModel1.MouseLeftButtonDown += btn_select1;
            SelectModel2 = Add(ASMHintGrid, new Image());
            SelectModel2.MouseLeftButtonDown += btn_select2;
            SelectModel3 = Add(ASMHintGrid, new Image());
            SelectModel3.MouseLeftButtonDown += btn_select3;
            SelectModel4 = Add(ASMHintGrid, new Image());
            SelectModel4.MouseLeftButtonDown += btn_select4;
            SelectModel5 = Add(ASMHintGrid, new Image());
            SelectModel5.MouseLeftButtonDown += btn_select5;

            // e-mail binding
            EmailAuthGrid = Add(mainGrid, new Grid());
            Add(EmailAuthGrid, new Button { Content = Win_Elite_App.Resources.Resources.LBack }).Click += ReturnBtn_Click;
            ButtonSkip = Add(EmailAuthGrid, new Button());
            ButtonSkip.Content = Win_Elite_App.Resources.Resources.LSkip;
            ButtonSkip.Click += ButtonSkip_Click;
            EmailImg1 = Add(EmailAuthGrid, new Image());
            emailAdr = Add(EmailAuthGrid, new TextBox());
            emailAdr.TextChanged += emailAdr_TextChanged;
            sendBtn = Add(EmailAuthGrid, new Button());
            sendBtn.Content = Win_Elite_App.Resources.Resources.LSendMail;
            sendBtn.Click += sendBtn_Click;

            // forgotten password
            ForgetPWGrid = Add(mainGrid, new Grid());
            Add(ForgetPWGrid, new Button { Content = Win_Elite_App.Resources.Resources.LBack }).Click += ReturnBtn_Click;
            EmailImg_ForgetPW = Add(ForgetPWGrid, new Image());
            ValidationTitle_ForgetPW = Add(ForgetPWGrid, new TextBlock());
            Validationcode1_ForgetPW = CodeBox(ForgetPWGrid, "Validationcode1_ForgetPW");
            Validationcode1_ForgetPW.TextChanged += ValidationcodeForgetPW_TextChanged;
            Validationcode1_ForgetPW.PreviewKeyDown += Validationcode_PreviewKeyDown;
            Validationcode2_ForgetPW = CodeBox(ForgetPWGrid, "Validationcode2_ForgetPW");
            Validationcode2_ForgetPW.TextChanged += ValidationcodeForgetPW_TextChanged;
            Validationcode2_ForgetPW.PreviewKeyDown += Validationcode_PreviewKeyDown;
            Validationcode3_ForgetPW = CodeBox(ForgetPWGrid, "Validationcode3_ForgetPW");
            Validationcode3_ForgetPW.TextChanged += ValidationcodeForgetPW_TextChanged;
            Validationcode3_ForgetPW.PreviewKeyDown += Validationcode_PreviewKeyDown;
            Validationcode4_ForgetPW = CodeBox(ForgetPWGrid, "Validationcode4_ForgetPW");
            Validationcode4_ForgetPW.TextChanged += ValidationcodeForgetPW_TextChanged;
            Validationcode4_ForgetPW.PreviewKeyDown += Validationcode_PreviewKeyDown;
            Validationcode5_ForgetPW = CodeBox(ForgetPWGrid, "Validationcode5_ForgetPW");
            Validationcode5_ForgetPW.TextChanged += ValidationcodeForgetPW_TextChanged;
            Validationcode5_ForgetPW.PreviewKeyDown += Validationcode_PreviewKeyDown;
            Validationcode6_ForgetPW = CodeBox(ForgetPWGrid, "Validationcode6_ForgetPW");
            Validationcode6_ForgetPW.TextChanged += ValidationcodeForgetPW_TextChanged;
            Validationcode6_ForgetPW.PreviewKeyDown += Validationcode_PreviewKeyDown;
            ResendBtn_ForgetPW = Add(ForgetPWGrid, new Button());
            ResendBtn_ForgetPW.Content = Win_Elite_App.Resources.Resources.LResend;
            ResendBtn_ForgetPW.Click += ResendBtn_ForgetPW_Click;
            CountDownLabel_ForgetPW = Add(ForgetPWGrid, new Label());

            // verification code
            ValidationGrid = Add(mainGrid, new Grid());
            Add(ValidationGrid, new Button { Content = Win_Elite_App.Resources.Resources.LBack }).Click += ReturnBtn_Click;
            ValidationTitle1 = Add(ValidationGrid, new TextBlock());
            Validationcode1 = CodeBox(ValidationGrid, "Validationcode1");
            Validationcode1.PreviewKeyDown += Validationcode_PreviewKeyDown;
            Validationcode1.TextChanged += Validationcode_TextChanged;
            Validationcode2 = CodeBox(ValidationGrid, "Validationcode2");
            Validationcode2.PreviewKeyDown += Validationcode_PreviewKeyDown;
            Validationcode2.TextChanged += Validationcode_TextChanged;
            Validationcode3 = CodeBox(ValidationGrid, "Validationcode3");
            Validationcode3.PreviewKeyDown += Validationcode_PreviewKeyDown;
            Validationcode3.TextChanged += Validationcode_TextChanged;
            Validationcode4 = CodeBox(ValidationGrid, "Validationcode4");
            Validationcode4.PreviewKeyDown += Validationcode_PreviewKeyDown;
            Validationcode4.TextChanged += Validationcode_TextChanged;
            Validationcode5 = CodeBox(ValidationGrid, "Validationcode5");
            Validationcode5.PreviewKeyDown += Validationcode_PreviewKeyDown;
            Validationcode5.TextChanged += Validationcode_TextChanged;
            Validationcode6 = CodeBox(ValidationGrid, "Validationcode6");
            Validationcode6.PreviewKeyDown += Validationcode_PreviewKeyDown;
            Validationcode6.TextChanged += Validationcode_TextChanged;
            CountDownLabel = Add(ValidationGrid, new Label());
            ResendBtn = Add(ValidationGrid, new Button());
            ResendBtn.Content = Win_Elite_App.Resources.Resources.LResend;
            ResendBtn.Click += ResendBtn_Click;
            ButtonSkipValidationGrid = Add(ValidationGrid, new Button());
            ButtonSkipValidationGrid.Content = Win_Elite_App.Resources.Resources.L_SkipValidation;
            ButtonSkipValidationGrid.Click += ButtonSkip_Click;

            // e-mail check
            EmailCheckGrid = Add(mainGrid, new Grid());
            Add(EmailCheckGrid, new Button { Content = Win_Elite_App.Resources.Resources.LBack }).Click += ReturnBtn_Click;
            EmailImgCheck = Add(EmailCheckGrid, new Image());
            emailAdrCheck = Add(EmailCheckGrid, new TextBox());
            emailAdrCheck.TextChanged += emailAdrCheck_TextChanged;
            ButtonEmailCheck = Add(EmailCheckGrid, new Button());
            ButtonEmailCheck.Content = Win_Elite_App.Resources.Resources.LSendMail;
            ButtonEmailCheck.Click += ButtonEmailCheck_Click;

            deviceRing = Add(mainGrid, new ModernProgressRing());

            Content = mainGrid;
        }

        #endregion
    }
}
