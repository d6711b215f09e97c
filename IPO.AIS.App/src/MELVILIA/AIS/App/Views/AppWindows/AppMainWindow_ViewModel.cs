/*
 * Drives the main window's left-hand mode menu. It builds a fixed list of ten mode buttons,
 * enables or disables them from the current user's rights, and tracks which mode is selected. It
 * also collapses and expands the panel and mirrors two background signals into bound properties:
 * the packet sender state and which application instance talks to the AIS. InitVM must run before
 * UpdateModesByUserRights, because SetModeAvailability throws when a mode is not yet in ModesMenu.
 * InitVM also attaches the event handlers that keep SenderState and the AIS-interaction properties
 * current.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using MELVILIA.AIS.App.ViewModels;
using SolteTia.Constants;
using SolteTia.Enums;
using SolteTia.TelleNor;

namespace MELVILIA.AIS.App.Views.AppWindows
{
    public sealed class AppMainWindow_ViewModel : BaseViewModel
    {
        /// <summary>
        /// Icon paths for the ten mode buttons, paired one-to-one with TargetModeKind values in
        /// CreateModesMenuByDefault.
        /// </summary>
        private const string tab000_info = "/Images/MainTabs/Tab_00_Info24_2.png";
        private const string tab010_sett = "/Images/MainTabs/Tab_10_Settings24_2.png";
        private const string tab020_dels = "/Images/MainTabs/Tab_20_Delos24_2.png";
        private const string tab030_vops = "/Images/MainTabs/Tab_30_VO24_2.png";        
        private const string tab040_psos = "/Images/MainTabs/Tab_40_PSO24_2.png";
        private const string tab050_upld = "/Images/MainTabs/Tab_50_Upload24_2.png";
        private const string tab060_mont = "/Images/MainTabs/Tab_60_Monitor24_2.png";
        private const string tab070_ssys = "/Images/MainTabs/Tab_70_SysSettings24_2.png";
        private const string tab080_usrs = "/Images/MainTabs/Tab_80_Users24_2.png";
        private const string tab090_dcts = "/Images/MainTabs/Tab_90_Dicts24_2.png";


        public ICommand ShowOrHideMenuCommand { get; }

        public AppMainWindow_ViewModel()
        {
            ShowOrHideMenuCommand = new RelayCommand(ShowOrHideMenu, null);

            // Starts empty; only CreateModesMenuByDefault fills it, so until InitVM runs every
            // lookup by kind finds nothing.
            ModesMenu = new ObservableCollection<ModeButton>();
        }

        /// <summary>
        /// One-shot request flag: UpdateModesByUserRights reads it, clears it and switches to the
        /// settings mode.
        /// </summary>
        public bool NeedGoToSettings { get; set; }

        public string Title
        {
            get
            {
                // In developer mode the same title gets a developer-mode marker appended after the
                // version.
                if(AppVariables.IsDevMode)
                    return "ИПО \"ЭЛЕКТРОННОЕ ДЕЛО - АИС ВЕДОМСТВЕННЫЙ АРХИВ\" v." + AppVariables.SysVersion + " [Режим разработчика]";

                return "ИПО \"ЭЛЕКТРОННОЕ ДЕЛО - АИС ВЕДОМСТВЕННЫЙ АРХИВ\" v." + AppVariables.SysVersion;
            }
        }

        private bool _isLeftPanelMinimized;
        /// <summary>
        /// ShowOrHideMenu flips this only after it has applied the layout for the branch chosen on
        /// the old value.
        /// </summary>
        public bool IsLeftPanelMinimized
        {
            get => _isLeftPanelMinimized;
            set => SetPropertyCustom(ref _isLeftPanelMinimized, value);
        }

        public ObservableCollection<ModeButton> ModesMenu { get; set; }

        public ModeButton SelectedMode
        {
            get => _selectedMode;
            set => SetPropertyCustom(ref _selectedMode, value);
        }

        public string ShowHideBtnCaption
        {
            get => _showHideBtnCaption;
            set => SetPropertyCustom(ref _showHideBtnCaption, value);
        }

        public double Colw
        {
            get => _colw;
            set => SetPropertyCustom(ref _colw, value);
        }

        public SenderStateKind SenderState
        {
            get => _senderState;
            set => SetPropertyCustom(ref _senderState, value);
        }

        /// <summary>
        /// True only after the last UserActivitySpy message began with "1"; cleared by an empty
        /// message or one beginning with "0".
        /// </summary>
        public bool IsAnyoneSendToAis
        {
            get => _isAnyoneSendToAis;
            set => SetPropertyCustom(ref _isAnyoneSendToAis, value);
        }

        public string IsAnyoneSendToAisMsg
        {
            get => _isAnyoneSendToAisMsg;
            set => SetPropertyCustom(ref _isAnyoneSendToAisMsg, value);
        }

        private ModeButton _selectedMode;
        private string _showHideBtnCaption;
        private double _colw;
        private SenderStateKind _senderState;
        private bool _isAnyoneSendToAis;
        private string _isAnyoneSendToAisMsg;

        /// <summary>
        /// Builds the menu before selecting the info mode, because SelectMode looks the button up
        /// in ModesMenu and would otherwise set SelectedMode to null.
        /// </summary>
        public void InitVM ()
        {
            CreateModesMenuByDefault();

            SelectMode(TargetModeKind.tm_000_INFOR);

            PacketAutoSender.OnSenderStateChanged += PacketSenderTask_OnSenderStateChanged;
            UserActivitySpy.OnAnyoneSendsInAis += UserActivitySpy_OnAnyoneSendsInAis;
        }

        /// <summary>
        /// Non-empty payloads are split on ':' as flag and instance name. For example, "1:PC7" sets
        /// IsAnyoneSendToAis to true and names PC7 in the message. An empty or null payload gives
        /// false with a message saying nobody handles the AIS. A flag other than "0" or "1" leaves
        /// both properties unchanged.
        /// </summary>
        private void UserActivitySpy_OnAnyoneSendsInAis(object sender, string e)
        {
            if (string.IsNullOrEmpty(e))
            {
                IsAnyoneSendToAis = false;
                IsAnyoneSendToAisMsg = "Никто не обеспечивает взаимодействие с АИС";
            }
            else
            {
                var v = e.Split(':');
                if (v[0] == "0")
                {
                    IsAnyoneSendToAis = false;
                    IsAnyoneSendToAisMsg = $"ИПО_АИС [{v[1]}] не обеспечивает взаимодействие с АИС";
                }

                if (v[0] == "1")
                {
                    IsAnyoneSendToAis = true;
                    IsAnyoneSendToAisMsg = $"ИПО_АИС [{v[1]}] обеспечивает взаимодействие с АИС";
                }
            }
        }

        /// <summary>
        /// Copies the state reported by PacketAutoSender into the bound property.
        /// </summary>
        private void PacketSenderTask_OnSenderStateChanged(object sender, OnSenderStateChangedEventArgs e)
        {
            SenderState = e.State;
        }

        /// <summary>
        /// Clear first so a repeated call does not duplicate buttons. Only the info and settings
        /// modes start available; the other eight stay disabled until UpdateModesByUserRights
        /// grants them.
        /// </summary>
        private void CreateModesMenuByDefault()
        {
            ModesMenu.Clear();

            ModesMenu.Add(new ModeButton(TargetModeKind.tm_000_INFOR, tab000_info, true));
            ModesMenu.Add(new ModeButton(TargetModeKind.tm_010_NASTR, tab010_sett, true));
            ModesMenu.Add(new ModeButton(TargetModeKind.tm_020_DELOS, tab020_dels, false));
            ModesMenu.Add(new ModeButton(TargetModeKind.tm_030_VNOPS, tab030_vops, false));
            ModesMenu.Add(new ModeButton(TargetModeKind.tm_040_PSOPS, tab040_psos, false));
            ModesMenu.Add(new ModeButton(TargetModeKind.tm_050_UPLOD, tab050_upld, false));
            ModesMenu.Add(new ModeButton(TargetModeKind.tm_060_HISTR, tab060_mont, false));
            ModesMenu.Add(new ModeButton(TargetModeKind.tm_070_SYSPR, tab070_ssys, false));
            ModesMenu.Add(new ModeButton(TargetModeKind.tm_080_USERS, tab080_usrs, false));
            ModesMenu.Add(new ModeButton(TargetModeKind.tm_090_SPRAV, tab090_dcts, false));
        }

        /// <summary>
        /// Modes 020–090 are enabled only when the user is authorized and the EosDelo connection is
        /// up; otherwise all eight are disabled. Info and settings availability is never changed
        /// here. The DB owner loses 020–060. Other users always get 020, get 030 from RVOD and 040
        /// from RPSO, and get both 050 and 060 from PAIS.
        /// </summary>
        public void UpdateModesByUserRights()
        {
            if (DatabaseLogic.IsCurrentUserAuthorized && EosDeloConnectionManager.IsConnected)
            {
                if (!DatabaseLogic.CurrentUserIsDbOwner)
                {
                    SetModeAvailability(TargetModeKind.tm_020_DELOS, true);
                    SetModeAvailability(TargetModeKind.tm_030_VNOPS, DatabaseLogic.CurrentUser.RVOD);
                    SetModeAvailability(TargetModeKind.tm_040_PSOPS, DatabaseLogic.CurrentUser.RPSO);
                    SetModeAvailability(TargetModeKind.tm_050_UPLOD, DatabaseLogic.CurrentUser.PAIS);
                    SetModeAvailability(TargetModeKind.tm_060_HISTR, DatabaseLogic.CurrentUser.PAIS);
                }
                else
                {
                    SetModeAvailability(TargetModeKind.tm_020_DELOS, false);
                    SetModeAvailability(TargetModeKind.tm_030_VNOPS, false);
                    SetModeAvailability(TargetModeKind.tm_040_PSOPS, false);
                    SetModeAvailability(TargetModeKind.tm_050_UPLOD, false);
                    SetModeAvailability(TargetModeKind.tm_060_HISTR, false);
                }

                // System settings, users and dictionaries share one rule. For example, a non-owner
                // with IsTechnolog true gets all three, while a non-owner with IsTechnolog false
                // gets none.
                SetModeAvailability(TargetModeKind.tm_070_SYSPR, DatabaseLogic.CurrentUserIsDbOwner || DatabaseLogic.CurrentUser.IsTechnolog);
                SetModeAvailability(TargetModeKind.tm_080_USERS, DatabaseLogic.CurrentUserIsDbOwner || DatabaseLogic.CurrentUser.IsTechnolog);
                SetModeAvailability(TargetModeKind.tm_090_SPRAV, DatabaseLogic.CurrentUserIsDbOwner || DatabaseLogic.CurrentUser.IsTechnolog);
            }
            else
            {
                SetModeAvailability(TargetModeKind.tm_020_DELOS, false);
                SetModeAvailability(TargetModeKind.tm_030_VNOPS, false);
                SetModeAvailability(TargetModeKind.tm_040_PSOPS, false);
                SetModeAvailability(TargetModeKind.tm_050_UPLOD, false);
                SetModeAvailability(TargetModeKind.tm_060_HISTR, false);

                SetModeAvailability(TargetModeKind.tm_070_SYSPR, false);
                SetModeAvailability(TargetModeKind.tm_080_USERS, false);
                SetModeAvailability(TargetModeKind.tm_090_SPRAV, false);
            }

            // Also runs after the availability updates, so an unauthorized user always ends up in
            // settings. An authorized user lands there only when NeedGoToSettings was set.
            if (!DatabaseLogic.IsCurrentUserAuthorized || NeedGoToSettings)
            {
                NeedGoToSettings = false;
                SelectMode(TargetModeKind.tm_010_NASTR);
            }
        }

        /// <summary>
        /// Throws when the mode is missing from ModesMenu, which happens if InitVM has not built
        /// the menu yet.
        /// </summary>
        private void SetModeAvailability(TargetModeKind tm, bool state)
        {
            var backMod = ModesMenu.FirstOrDefault(x => x.Kind == tm);
            if (backMod == null)
                throw new Exception($"Режим '{tm}' не добавлен в меню");
            backMod.IsAvailable = state;
        }

        /// <summary>
        /// Leaves SelectedMode null when no button has that kind.
        /// </summary>
        public void SelectMode(TargetModeKind kind) =>
            SelectedMode = ModesMenu.FirstOrDefault(x => x.Kind == kind);

        /// <summary>
        /// The branch depends on the value before the flip. Starting from the field's default of
        /// false, the first call sets Colw to 220, shows "&lt;" and clears tooltips, then sets the
        /// flag to true. The next call sets Colw to 36, shows "&gt;", copies ModName into tooltips
        /// and sets the flag back to false.
        /// </summary>
        public void ShowOrHideMenu()
        {
            if (IsLeftPanelMinimized)
            {
                Colw = 36;
                ShowHideBtnCaption = ">";
                foreach (var item in ModesMenu)
                {
                    // Caption gets ModName in both branches; only Tooltip differs between them.
                    item.Caption = item.ModName;
                    item.Tooltip = item.ModName;
                }
            }
            else
            {
                Colw = 220;
                ShowHideBtnCaption = "<";
                foreach (var item in ModesMenu)
                {
                    item.Caption = item.ModName;
                    item.Tooltip = null;
                }
            }

            IsLeftPanelMinimized = !IsLeftPanelMinimized;
        }
    }
}
