/*
 * One mode button: a TargetModeKind with its image, a fixed name from the enum's description, and
 * a caption, tooltip, availability and visibility that go through SetPropertyCustom. The caption
 * starts equal to the name.
 */
using System.Windows;
using MELVILIA.AIS.App.ViewModels;
using EdExtensions;
using SolteTia.Enums;

namespace MELVILIA.AIS.App
{
    public sealed class ModeButton : BaseViewModel
    {
        private bool _isAvailable;
        private string _caption;
        private string _tooltip;

        public Visibility _visibility;

        public ModeButton(TargetModeKind kind, string imgPath, bool isAvailable)
        {
            var modName = kind.GetDescription();
            Kind = kind;
            ImagePath = imgPath;
            ModName = modName;
            Caption = modName;
            IsAvailable = isAvailable;
        }

        public bool IsAvailable
        {
            get => this._isAvailable;
            set => SetPropertyCustom(ref _isAvailable, value);
        }

        public TargetModeKind Kind { get; }

        public string ImagePath { get; }

        public string ModName { get; }

        public string Caption
        {
            get => this._caption;
            set => SetPropertyCustom(ref _caption, value);
        }

        public string Tooltip
        {
            get => this._tooltip;
            set => SetPropertyCustom(ref _tooltip, value);
        }

        public Visibility Visibility
        {
            get => this._visibility;
            set
            {
                SetPropertyCustom(ref _visibility, value);
                // Runs after the new value is stored, so it reads that value. A visible button
                // gets no tooltip; a hidden or collapsed one shows its Caption as the tooltip.
                Tooltip = this.Visibility == Visibility.Visible
                    ? null
                    : this.Caption;
            }
        }


        /// <summary>
        /// Returns ModName, which stays fixed even when Caption is changed.
        /// </summary>
        public override string ToString()
        {
            return ModName;
        }
    }
}
