/*
 * Wraps an IPO_USER record in a model whose properties all derive from BaseViewModel. The
 * constructor copies the record through FillBy, and each property setter except Id goes through
 * SetPropertyCustom, passing its own name. FillBy copies identity, department focus and the
 * boolean flags. It leaves Password, Oldlogin and IsOnline at whatever value they held, so only
 * callers set those.
 */
using MELVILIA.AIS.App.ViewModels;
using SolteTia.Database;

namespace MELVILIA.AIS.App
{
    public sealed class IpoUserModel : BaseViewModel
    {
        /// <summary>
        /// Passing null gives a model with all defaults, because FillBy returns at once;
        /// FocusDepName then stays at its initial empty string rather than null.
        /// </summary>
        public IpoUserModel(IPO_USER ipoUser)
        {
            FillBy(ipoUser);
        }
        /// <summary>
        /// Id is a plain auto-property, so unlike the others it does not go through
        /// SetPropertyCustom when FillBy assigns it.
        /// </summary>
        public int Id { get; set; }
        private string _login;
        public string Login { get => _login; set => SetPropertyCustom(ref _login, value, nameof(Login)); }

        private string _oldlogin;
        public string Oldlogin { get => _oldlogin; set => SetPropertyCustom(ref _oldlogin, value, nameof(Oldlogin)); }
        
        private string _serverlogin;
        public string ServerLogin { get => _serverlogin; set => SetPropertyCustom(ref _serverlogin, value, nameof(ServerLogin)); }
        
        private string _fio;
        public string FIO { get => _fio; set => SetPropertyCustom(ref _fio, value, nameof(FIO)); }
        
        private string _DEP;
        public string DEP { get => _DEP; set => SetPropertyCustom(ref _DEP, value, nameof(DEP)); }
        
        private string _password;
        public string Password { get => _password; set => SetPropertyCustom(ref _password, value, nameof(Password)); }

        /// <summary>
        /// Empty rather than null until set; FillBy copies the record's value as it is, null
        /// included.
        /// </summary>
        private string _focusDepName = "";
        private int? _focusDepYear;
        public string FocusDepName { get => _focusDepName; set => SetPropertyCustom(ref _focusDepName, value, nameof(FocusDepName)); }

        private int _focusDepISN;
        public int FocusDepISN { get => _focusDepISN; set => SetPropertyCustom(ref _focusDepISN, value, nameof(FocusDepISN)); }

        public int? FocusDepYear { get => _focusDepYear; set => SetPropertyCustom(ref _focusDepYear, value, nameof(FocusDepYear)); }
        
        private bool _isOnline;
        public bool IsOnline { get => _isOnline; set => SetPropertyCustom(ref _isOnline, value, nameof(IsOnline)); }
        private bool _isTechnolog;
        public bool IsTechnolog { get => _isTechnolog; set => SetPropertyCustom(ref _isTechnolog, value, nameof(IsTechnolog)); }
        private bool _rvod;
        public bool RVOD { get => _rvod; set => SetPropertyCustom(ref _rvod, value, nameof(RVOD)); }
        private bool _rpso;
        public bool RPSO { get => _rpso; set => SetPropertyCustom(ref _rpso, value, nameof(RPSO)); }
        private bool _pais;
        public bool PAIS { get => _pais; set => SetPropertyCustom(ref _pais, value, nameof(PAIS)); }
        private bool _vais;
        public bool VAIS { get => _vais; set => SetPropertyCustom(ref _vais, value, nameof(VAIS)); }
        
        private bool _isDeleted;
        public bool IsDeleted { get => _isDeleted; set => SetPropertyCustom(ref _isDeleted, value, nameof(IsDeleted)); }

        /// <summary>
        /// Can be called again on an existing model to refresh it from another record, each value
        /// passing through its setter in turn; the record's Department goes into DEP.
        /// </summary>
        public void FillBy(IPO_USER ipoUser)
        {
            if (ipoUser == null) return;
            Id = ipoUser.Id;
            IsDeleted = ipoUser.IsDeleted;
            Login = ipoUser.Login;
            ServerLogin = ipoUser.ServerLogin;
            FIO = ipoUser.FIO;
            DEP = ipoUser.Department;
            FocusDepName = ipoUser.FocusDepName;
            FocusDepISN = ipoUser.FocusDepISN;
            FocusDepYear = ipoUser.FocusDepYear;
            IsTechnolog = ipoUser.IsTechnolog;
            RPSO = ipoUser.RPSO;
            RVOD = ipoUser.RVOD;
            PAIS = ipoUser.PAIS;
            VAIS = ipoUser.VAIS;
        }
    }
}
