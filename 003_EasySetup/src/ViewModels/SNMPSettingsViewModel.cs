/*
 * Backs an SNMP settings dialog: the constructor copies an incoming settings model into observable
 * properties, and view commands revalidate only the fields that a change affects. Validation uses
 * the toolkit's ObservableValidator with the static custom validators below. The password
 * validators read the instance's enable flags, so those flags must be set before a password is
 * validated. After validating, callers copy HasErrors into HasValidationError through
 * EnableSaveButton. Save packs the current values into a new model and returns it by closing the
 * "MainDialog" host.
 */
using ColumbusModels = Columbus.Models;
using MaterialDesignThemes.Wpf;
using System.Windows.Controls;
using System.ComponentModel.DataAnnotations;
using ValidationResult = System.ComponentModel.DataAnnotations.ValidationResult;
using EasySetup.Localization;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Collections.Generic;
using System.Linq;
using Serilog;

namespace EasySetup.ViewModels
{
    public partial class SNMPSettingsViewModel : ObservableValidator
    {
        /// <summary>
        /// Required and ASCII-only; NotifyDataErrorInfo makes the generated setter validate on
        /// every assignment.
        /// </summary>
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [CustomValidation(typeof(SNMPSettingsViewModel), nameof(ValidateEmptyStrings))]
        [CustomValidation(typeof(SNMPSettingsViewModel), nameof(ValidateASCII))]
        private string _username;

        /// <summary>
        /// The length rule applies only while IsAuthenticationEnabled is true, so this flag must be
        /// current before the password is validated.
        /// </summary>
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [CustomValidation(typeof(SNMPSettingsViewModel), nameof(ValidateAuthMinLength))]
        private string _authenticationPassword;

        [ObservableProperty]
        private bool _authenticationPasswordHasLengthError;

        [ObservableProperty]
        private bool _isAuthenticationEnabled;

        /// <summary>
        /// Like the authentication password, the length rule applies only while IsPrivacyEnabled is
        /// true.
        /// </summary>
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [CustomValidation(typeof(SNMPSettingsViewModel), nameof(ValidatePrivMinLength))]
        private string _privacyPassword;

        [ObservableProperty]
        private bool _privacyPasswordHasLengthError;

        [ObservableProperty]
        private bool _isPrivacyEnabled;


        /// <summary>
        /// Defaults to "public" and is validated with the same rules as Username.
        /// </summary>
        [ObservableProperty]
        [NotifyDataErrorInfo]
        [CustomValidation(typeof(SNMPSettingsViewModel), nameof(ValidateEmptyStrings))]
        [CustomValidation(typeof(SNMPSettingsViewModel), nameof(ValidateASCII))]
        private string _readCommunity = "public";

        /// <summary>
        /// Must match a key of Hashes to show as selected; the same holds for SelectedEncryption
        /// and Encryptions.
        /// </summary>
        [ObservableProperty]
        private string _selectedHash = "sha512";

        [ObservableProperty]
        private string _selectedEncryption = "aes";

        [ObservableProperty]
        private string _protocolVersion = "v1v2";

        [ObservableProperty]
        private int _timeout;

        [ObservableProperty]
        private bool _hasValidationError;

        public SNMPSettingsViewModel(ColumbusModels.SNMPSettings snmpSettings)
        {
            // With a null model the field defaults stay, and no validation is run.
            if (snmpSettings != null)
            {
                ProtocolVersion = snmpSettings.Version;
                ReadCommunity = snmpSettings.ReadCommunity;
                Username = snmpSettings.Username;
                // Each enable flag is assigned before its password, so the setter-triggered
                // password validation sees the flag's loaded state.
                IsAuthenticationEnabled = snmpSettings.IsAuthenticationEnabled;
                AuthenticationPassword = snmpSettings.AuthenticationPassword;
                IsPrivacyEnabled = snmpSettings.IsPrivacyEnabled;
                PrivacyPassword = snmpSettings.PrivacyPassword;
                SelectedHash = snmpSettings.Hash;
                SelectedEncryption = snmpSettings.Encryption;
                Timeout = snmpSettings.Timeout;

                // In v1v2 mode, errors raised by the v3 fields during loading are discarded and
                // only the read community is checked.
                if (IsV1V2)
                {
                    ClearErrors();
                    ValidateReadCommunity();
                }
            }
        }

        /// <summary>
        /// Each key is the value stored in SelectedHash, and each value is the localized label;
        /// every get builds a new list.
        /// </summary>
        public List<KeyValuePair<string, string>> Hashes
        {
            get => new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("md5", Resource.MD5),
                new KeyValuePair<string, string>("sha1", Resource.SHA1),
                new KeyValuePair<string, string>("sha224", Resource.SHA2_224),
                new KeyValuePair<string, string>("sha256", Resource.SHA2_256),
                new KeyValuePair<string, string>("sha384", Resource.SHA2_384),
                new KeyValuePair<string, string>("sha512", Resource.SHA2_512)
            };
        }

        public List<KeyValuePair<string, string>> Encryptions
        {
            get => new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("des", Resource.DES),
                new KeyValuePair<string, string>("aes", Resource.AES),
            };
        }

        /// <summary>
        /// Only the exact string "v1v2" counts; any other version, such as "v3", is treated as
        /// user-based mode.
        /// </summary>
        public bool IsV1V2
        {
            get => ProtocolVersion.Equals("v1v2");
        }

        [RelayCommand]
        private void SetVersion(string version)
        {

            ProtocolVersion = version;

            // Switching to v1v2 turns off authentication and privacy and validates only the read
            // community.
            if (IsV1V2)
            {
                ResetFields();
            }
            else
            {
                // Starting from no errors means the read-community error is also dropped in
                // user-based mode, since that field is not rechecked here.
                ClearErrors();

                if (IsAuthenticationEnabled)
                {
                    ValidateAuthPassword();
                }

                if (IsPrivacyEnabled)
                {
                    ValidatePrivPassword();
                }

                // ValidateUsername runs last because it calls EnableSaveButton, which then sees
                // the password results too.
                ValidateUsername();

            }
        }

        [RelayCommand]
        private void ReadCommunityTextChanged()
        {
            ValidateReadCommunity();
            Log.Debug("ReadCommunityTextChanged:" + ReadCommunity);
        }

        [RelayCommand]
        private void UsernameTextChanged()
        {
            ValidateUsername();
            Log.Debug("UsernameTextChanged:" + Username);
        }

        [RelayCommand]
        private void AuthCheckBoxChanged()
        {
            // Disabling authentication removes its password error instead of rechecking the
            // password.
            if (IsAuthenticationEnabled)
            {
                ValidateAuthPassword();
            }
            else
            {
                ClearErrors(nameof(AuthenticationPassword));
            }

            // With authentication off, a privacy password error is cleared even while privacy
            // stays enabled; it is rechecked once both flags are on.
            if (IsPrivacyEnabled && !IsAuthenticationEnabled)
            {
                ClearErrors(nameof(PrivacyPassword));
            }

            if (IsPrivacyEnabled && IsAuthenticationEnabled)
            {
                ValidatePrivPassword();
            }

            EnableSaveButton();
            Log.Debug("AuthCheckBoxChanged:");
        }

        [RelayCommand]
        private void PrivCheckBoxChanged()
        {
            if (IsPrivacyEnabled)
            {
                ValidatePrivPassword();
            }
            else
            {
                ClearErrors(nameof(PrivacyPassword));
            }

            EnableSaveButton();
            Log.Debug("PrivCheckBoxChanged:");
        }


        /// <summary>
        /// The PasswordBox argument is not read; the check uses the AuthenticationPassword
        /// property.
        /// </summary>
        [RelayCommand]
        private void AuthenticationPasswordChanged(PasswordBox parameter)
        {
            ValidateAuthPassword();
            EnableSaveButton();
        }

        [RelayCommand]
        private void PrivacyPasswordChanged(PasswordBox parameter)
        {
            ValidatePrivPassword();
            EnableSaveButton();
        }

        [RelayCommand]
        private void Save()
        {
            // Every edited value, including the passwords and Timeout, goes into a fresh model
            // that becomes the dialog result.
            ColumbusModels.SNMPSettings settings = new ColumbusModels.SNMPSettings
            {
                Version = ProtocolVersion,
                ReadCommunity = ReadCommunity,
                Username = Username,
                IsAuthenticationEnabled = IsAuthenticationEnabled,
                AuthenticationPassword = AuthenticationPassword,
                IsPrivacyEnabled = IsPrivacyEnabled,
                PrivacyPassword = PrivacyPassword,
                Hash = SelectedHash,
                Encryption = SelectedEncryption,
                Timeout = Timeout
            };

            DialogHost.Close("MainDialog", settings);
        }

        public void LogSettings()
        {
            string settings = $"SNMP Settings\nSNMP Version: {ProtocolVersion}\nRead community: {ReadCommunity}\nUsername: {Username}\nPassword: {AuthenticationPassword}\nAuthentication: {IsAuthenticationEnabled}\nHash: {SelectedHash}\nPrivacy: {IsPrivacyEnabled}\nEncryption: {SelectedEncryption}\n";
        }

        /// <summary>
        /// The flags are cleared before ClearErrors so that later validation sees them off.
        /// </summary>
        private void ResetFields()
        {
            IsAuthenticationEnabled = false;
            IsPrivacyEnabled = false;

            ClearErrors();
            ValidateReadCommunity();
            EnableSaveButton();
        }

        /// <summary>
        /// Empty or null passes here and is left to ValidateEmptyStrings; "café" fails because 'é'
        /// is not ASCII.
        /// </summary>
        public static ValidationResult? ValidateASCII(string value)
        {
            if (!string.IsNullOrEmpty(value) && !value.All(char.IsAscii))
            {
                return new ValidationResult(Resource.ERR_FIELD_ILLEGALCHAR);
            }
            return ValidationResult.Success!;
        }

        /// <summary>
        /// The flag comes from the object being validated: "abc1234" (7 chars) fails with
        /// authentication on and passes with it off; null counts as too short.
        /// </summary>
        public static ValidationResult? ValidateAuthMinLength(string value, ValidationContext context)
        {
            if ((value == null || value.Length < 8) && ((SNMPSettingsViewModel)context.ObjectInstance).IsAuthenticationEnabled)
            {
                return new ValidationResult(Resource.ERR_FIELD_MINCHARNOTMET);
            }
            return ValidationResult.Success!;
        }

        /// <summary>
        /// Same rule keyed on IsPrivacyEnabled: an 8-character value passes, and 7 or fewer fail
        /// only while privacy is enabled.
        /// </summary>
        public static ValidationResult? ValidatePrivMinLength(string value, ValidationContext context)
        {
            if ((value == null || value.Length < 8) && ((SNMPSettingsViewModel)context.ObjectInstance).IsPrivacyEnabled)
            {
                return new ValidationResult(Resource.ERR_FIELD_MINCHARNOTMET);
            }
            return ValidationResult.Success!;
        }

        public static ValidationResult? ValidateEmptyStrings(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return new ValidationResult(Resource.ERR_FIELD_REQUIRED);
            }
            return ValidationResult.Success!;
        }

        /// <summary>
        /// HasErrors reflects all properties, so this must run after the last validation step to
        /// notify bindings correctly.
        /// </summary>
        private void EnableSaveButton()
        {
            HasValidationError = HasErrors;
        }

        private void ValidateReadCommunity()
        {
            // Clearing first ensures that only errors from this run remain for the property.
            ClearErrors(nameof(ReadCommunity));
            ValidateProperty(ReadCommunity, nameof(ReadCommunity));
            EnableSaveButton();
        }

        private void ValidateUsername()
        {
            ClearErrors(nameof(Username));
            ValidateProperty(Username, nameof(Username));
            EnableSaveButton();

        }

        /// <summary>
        /// This does not update HasValidationError; callers follow it with EnableSaveButton or
        /// another step that does.
        /// </summary>
        private void ValidateAuthPassword()
        {
            ClearErrors(nameof(AuthenticationPassword));
            ValidateProperty(AuthenticationPassword, nameof(AuthenticationPassword));
        }

        private void ValidatePrivPassword()
        {
            ClearErrors(nameof(PrivacyPassword));
            ValidateProperty(PrivacyPassword, nameof(PrivacyPassword));

        }
    }
}
