/*
 * Provides email-based account registration, login and session continuation, plus fixed answers
 * for the social features. Popups collect credentials; when the user logs in, the typed password
 * is DES-encrypted with a key derived from a fresh salt and the device id, then cached so
 * LoginOperation can later decrypt it and re-authenticate without a popup. Each public entry point
 * returns an operation whose IsCompleted and IsSuccessful flags are set by popup callbacks, or by
 * coroutines run on the supplied MonoBehaviour. Authenticate's register callback stores the name,
 * email and password in instance fields that NewGame later reads, so NewGame depends on
 * Authenticate having run first on the same instance. Disconnect deletes the saved salt, which
 * makes the next silent login stop before any network call.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using BravelandOnline.Core;
using RalteNex;
using System.Security.Cryptography;

namespace BravelandOnline
{
    public class EmailRegisterProvider : RegisterProvider
    {
        /// <summary>
        /// Fixed 8-byte CBC initialisation vector shared by EncryptPassword and DecryptPassword;
        /// both must use the same value or stored passwords cannot be decrypted.
        /// </summary>
        private static readonly byte[] IV = { 8, 139, 124, 4, 199, 32, 224, 216 };

        /// <summary>
        /// These three fields are set only by the register callback in Authenticate and read by
        /// NewGame; until then they are null.
        /// </summary>
        private string _name;
        private string _email;
        private string _password;

        /// <summary>
        /// 36-symbol alphabet used by RandomString to build salts.
        /// </summary>
        private const string _chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

        public EmailRegisterProvider()
        {
        }

        public override string trackingCode{ get{ return "email"; } }

        /// <summary>
        /// Builds a 20-character salt from 20 cryptographically random bytes, mapping each byte to
        /// a symbol by modulo 36, e.g. byte 200 gives 200 % 36 = 20, which is 'U'.
        /// </summary>
        static string RandomString()
        {
            int size = 20;
            StringBuilder result = new StringBuilder();
            byte[] randomBytes = new byte[size];
            using (var rng = RandomNumberGenerator.Create())
            {
                rng.GetBytes(randomBytes);
            }
            for (int i = 0; i < size; i++) 
            {
                result.Append(_chars[randomBytes[i] % _chars.Length]);    
            }
            return result.ToString();
        }

        /// <summary>
        /// Derives the 8-byte DES key from the MD5 hash of DeviceId followed by SALT, encoded as
        /// UTF-8, keeping the first 8 of the 16 hash bytes. Concatenation order matters: the same
        /// pair in reverse order yields a different key, so encryption and decryption must both
        /// call this method.
        /// </summary>
        private static byte[] GetKey(string SALT, string DeviceId)
        {
            //Create an 8 byte Key
            byte[] desKey = new byte[8];
                
            //Copy 8 bytes from the MD5 hash
            using (var md5 = new MD5CryptoServiceProvider())
            {
                byte[] hashedBytes = md5.ComputeHash(Utilities.UTF8Encoding.GetBytes(DeviceId + SALT));
                for (int i = 0; i < Math.Min(desKey.Length, hashedBytes.Length); i++) 
                {
                    desKey[i] = hashedBytes[i];    
                }
            }
            return desKey;
        }

        /// <summary>
        /// Encrypts the UTF-8 password with DES-CBC and PKCS7 padding and returns Base64. Padding
        /// always adds at least one byte: a 5-byte password becomes one 8-byte block (12 Base64
        /// characters), while an 8-byte password becomes 16 bytes (24 characters).
        /// </summary>
        private static string EncryptPassword(string SALT, string DeviceId, string password)
        {
            using (var des = new DESCryptoServiceProvider())
            {
                des.Key = GetKey(SALT, DeviceId);
                des.IV = IV;
                des.Mode = System.Security.Cryptography.CipherMode.CBC;
                des.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                using (ICryptoTransform cTransform = des.CreateEncryptor())
                {
                    byte[] password_bytes = Utilities.UTF8Encoding.GetBytes(password);
                    byte[] resultArray = cTransform.TransformFinalBlock(password_bytes, 0, password_bytes.Length);

                    return Convert.ToBase64String(resultArray);
                }
            }
        }

        /// <summary>
        /// Reverses EncryptPassword with the same key, IV, mode and padding. Any exception, such as
        /// malformed Base64 or a padding error from a different salt or device id, yields null, and
        /// LoginOperation treats null as a failed login.
        /// </summary>
        private static string DecryptPassword(string SALT, string DeviceId, string password)
        {
            try
            {
                using (var des = new DESCryptoServiceProvider())
                {
                    des.Key = GetKey(SALT, DeviceId);
                    des.IV = IV;
                    des.Mode = System.Security.Cryptography.CipherMode.CBC;
                    des.Padding = System.Security.Cryptography.PaddingMode.PKCS7;
                    byte[] cipher_bytes = System.Convert.FromBase64String(password);
                    using (ICryptoTransform cTransform = des.CreateDecryptor())
                    {
                        byte[] resultArray = cTransform.TransformFinalBlock(cipher_bytes, 0, cipher_bytes.Length);

                        return Utilities.UTF8Encoding.GetString(resultArray);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Generates a new salt on every call and persists it before encrypting, so the cached
        /// ciphertext pairs with the most recently saved salt. An exception at any step leaves the
        /// cached encrypted password as it was.
        /// </summary>
        private static void Save(string password)
        {
            try
            {
                string SALT = RandomString();
                PlatformExtrasManager.current.SaveSalt(SALT);
                string DeviceId = PlatformExtrasManager.current.GetDeviceId();
                string encrypted = EncryptPassword(SALT, DeviceId, password);
                Player.current.cache.encryptedPassword = encrypted;
            }
            catch{}
        }

        /// <summary>
        /// Registers with the name, email and password captured earlier by Authenticate's register
        /// callback; the request coroutine runs on the given MonoBehaviour.
        /// </summary>
        public override RegisterProviderOperation NewGame(MonoBehaviour mono)
        {
            NewGameOperation operation = new NewGameOperation(_name, _email, _password);
            mono.StartCoroutine(operation.StartNewGame());
            return operation;
        }

        /// <summary>
        /// Starts a silent login from the cached email and encrypted password, passing oldSession
        /// through to the server request.
        /// </summary>
        public override RegisterProviderOperation Login(UnityEngine.MonoBehaviour host, string oldSession)
        {
            LoginOperation operation = new LoginOperation();
            host.StartCoroutine(operation.Login(oldSession));
            return operation;
        }
            


        /// <summary>
        /// Spawns the registration popup; the returned operation stays incomplete until the user
        /// cancels or registers, and registering also loads the main scene.
        /// </summary>
        public override RegisterProviderOperation Register(MonoBehaviour mono, RegType type)
        {
            RegOperation operation = new RegOperation();

            RegisterEmailPopup pfp = Resources.Load<Popup>("Prefabs/RegisterUserProfilePopup") as RegisterEmailPopup;
            RegisterEmailPopup p = Popup.Spawn(pfp) as RegisterEmailPopup;
            p.onCancel = (pop) => {
                operation.IsCompleted = true;
                operation.IsSuccessful = false;
            };
            p.onRegister = (pop, request) => {
                operation.IsCompleted = true;
                operation.IsSuccessful = true;
                Loader.LoadLevel("main");
            };

            return operation;
        }

        /// <summary>
        /// Spawns the profile popup, in check mode only when type is NewGame. Login first caches
        /// the encrypted password and then lets the operation's coroutine decide success; cancel
        /// completes with failure; register completes with success at once, stores the entered
        /// credentials for NewGame, sets NewGameScreen.s_idProvider to 1 and loads the license
        /// scene.
        /// </summary>
        public override RegisterProviderOperation Authenticate(MonoBehaviour mono, RegType type)
        {
            AuthOperation operation = new AuthOperation();

            Popup pfp = Resources.Load<Popup>("Prefabs/ChangeUserProfilePopup");
            AuthenticateEmailPopup p = Popup.Spawn(pfp) as AuthenticateEmailPopup;
            p.checkMode = type == RegType.NewGame;
            p.onLogin = (pop, request) => {
                Save(pop.passwordInput);
                mono.StartCoroutine(operation.LoginCoroutine(request));
            };
            p.onCancel = (pop) => {
                operation.IsCompleted = true;
                operation.IsSuccessful = false;
            };
            p.onRegister = (pop, request) => {
                operation.IsCompleted = true;
                operation.IsSuccessful = true;
                _name = pop.nameInput;
                _email = pop.emailInput;
                _password = pop.passwordInput;
                NewGameScreen.s_idProvider = 1;
                Loader.LoadLevel("license_game");
            };

            return operation;
        }

        private class AuthOperation : RegisterProviderOperation
        {
            public AuthOperation() : base()
            {
            }

            /// <summary>
            /// Advances Player.current.Login by hand, forwarding each yielded value so nested waits
            /// behave as they would in the player's own coroutine. On any non-success result it
            /// logs out before reporting, and UpdateRequired gets its own error message instead of
            /// the generic one.
            /// </summary>
            public IEnumerator LoginCoroutine(RemoteRequestAuth request)
            {
                var op = Player.current.Login(request);
                while (op.MoveNext()) yield return op.Current;

                if (op.Result != PlayerLoginResult.Success)
                {
                    var lo = Player.current.Logout(RemoveMode.None);
                    while (lo.MoveNext()) yield return null;

                    IsCompleted = true;
                    IsSuccessful = false;
                    LobbyScreen.ShowError(op.Result == PlayerLoginResult.UpdateRequired ? LobbyScreen.ErrorUpdateRequired : LobbyScreen.ErrorCantLogin);
                    yield break;
                }

                IsCompleted = true;
                IsSuccessful = true;
                Loader.LoadLevel("main");
            }

        }

        /// <summary>
        /// If any popup is open, spawning is deferred until every popup has closed; otherwise the
        /// login popup appears immediately and synchronously.
        /// </summary>
        public override RegisterProviderOperation BeforeContinueGame(MonoBehaviour mono)
        {
            ContinueOperation operation = new ContinueOperation();
            if (PopupBase.popupsCount > 0)
            {
                mono.StartCoroutine(WaitBeforeContinue(operation, mono));
            }
            else
            {
                DoBeforeContinue(operation, mono);
            }
            return operation;
        }

        /// <summary>
        /// Polls once per frame until the popup count reaches zero.
        /// </summary>
        private IEnumerator WaitBeforeContinue(ContinueOperation result, MonoBehaviour mono)
        {
            while (PopupBase.popupsCount > 0)
            {
                yield return null;
            }
            DoBeforeContinue(result, mono);
        }

        /// <summary>
        /// Same login and cancel handling as Authenticate but with no register path; Configure is
        /// called after the callbacks are set and pre-fills the popup with the cached email.
        /// </summary>
        private void DoBeforeContinue(ContinueOperation result, MonoBehaviour mono)
        {
            {
                Popup pfp = Resources.Load<Popup>("Prefabs/ChangeUserProfilePopup");
                AuthenticateEmailPopup p = Popup.Spawn(pfp) as AuthenticateEmailPopup;
                p.onLogin = (pop, request) => {
                    Save(pop.passwordInput);
                    mono.StartCoroutine(result.LoginCoroutine(request));
                };
                p.onCancel = (pop) => {
                    result.IsCompleted = true;
                    result.IsSuccessful = false;
                };
                p.Configure(Player.current.cache.remoteEmail);
            }
        }

        /// <summary>
        /// Continuing uses exactly the same popup flow as BeforeContinueGame.
        /// </summary>
        public override RegisterProviderOperation ContinueGame(MonoBehaviour mono)
        {
            return BeforeContinueGame(mono);
        }

        private class ContinueOperation : RegisterProviderOperation
        {
            public ContinueOperation()
            {
            }

            /// <summary>
            /// Follows the same steps as AuthOperation.LoginCoroutine: forward the player login,
            /// log out on failure, and load the main scene on success.
            /// </summary>
            public IEnumerator LoginCoroutine(RemoteRequestAuth request)
            {
                var op = Player.current.Login(request);
                while (op.MoveNext()) yield return op.Current;

                if (op.Result != PlayerLoginResult.Success)
                {
                    var lo = Player.current.Logout(RemoveMode.None);
                    while (lo.MoveNext()) yield return null;

                    IsCompleted = true;
                    IsSuccessful = false;
                    LobbyScreen.ShowError(op.Result == PlayerLoginResult.UpdateRequired ? LobbyScreen.ErrorUpdateRequired : LobbyScreen.ErrorCantLogin);
                    yield break;
                }

                IsCompleted = true;
                IsSuccessful = true;
                Loader.LoadLevel("main");
            }

        }

        private class LoginOperation : RegisterProviderOperation
        {
            public LoginOperation()
            {
                IsCompleted = false;
                IsSuccessful = false;
            }

            /// <summary>
            /// Every precondition and the decryption sit inside the try block, while the network
            /// waits come after it, because C# does not allow yield return inside a try that has a
            /// catch. A missing email, missing ciphertext or missing salt fails immediately without
            /// a request.
            /// </summary>
            public IEnumerator Login(string oldSession)
            {
                string password = string.Empty;
                try
                {
                    if (string.IsNullOrEmpty(Player.current.cache.remoteEmail) ||
                        string.IsNullOrEmpty(Player.current.cache.encryptedPassword) ||
                        !PlatformExtrasManager.current.HasSalt())
                    {
                        IsCompleted = true;
                        IsSuccessful = false;
                        yield break;
                    }
                    string SALT = PlatformExtrasManager.current.GetSalt();
                    string DeviceId = PlatformExtrasManager.current.GetDeviceId();
                    string encrypted = Player.current.cache.encryptedPassword;
                    password = EmailRegisterProvider.DecryptPassword(SALT, DeviceId, encrypted);
                }
                catch
                {
                    IsCompleted = true;
                    IsSuccessful = false;
                    yield break;
                }

                // A null result means decryption threw; an empty one means the stored password
                // decrypted to nothing. Both fail without contacting the server.
                if (string.IsNullOrEmpty(password))
                {
                    IsCompleted = true;
                    IsSuccessful = false;
                    yield break;
                }

                // Sends the cached email, the decrypted password and the previous session, then
                // checks the status every frame until it leaves Working.
                using (RemoteRequestAuth r = Remote.current.AuthenticateEmail(Player.current.cache.remoteEmail, password, oldSession))
                {
                    while (r.status == RemoteRequestStatus.Working) yield return null;
                    if (r.error != null)
                    {
                        IsCompleted = true;
                        IsSuccessful = false;
                        // A prev_session error keeps the stored password and sets the
                        // previous-session message. Any other error clears the cached ciphertext,
                        // so the next attempt fails at the precondition check.
                        if(r.error.code == "prev_session")
                        {
                            LobbyScreen.error = LobbyScreen.ErrorPreviousSession;
                        }
                        else
                        {
                            Player.current.cache.encryptedPassword = null;
                        }
                        yield break;
                    }


                    // Server authentication succeeded; the player login still has to succeed.
                    // Failures here set LobbyScreen.error for the lobby to show rather than
                    // calling ShowError.
                    var opl = Player.current.Login(r);
                    while (opl.MoveNext()) yield return opl.Current;

                    if (opl.Result != PlayerLoginResult.Success)
                    {
                        var lo = Player.current.Logout(RemoveMode.None);
                        while (lo.MoveNext()) yield return null;

                        IsCompleted = true;
                        IsSuccessful = false;
                        LobbyScreen.error = opl.Result == PlayerLoginResult.UpdateRequired ? LobbyScreen.ErrorUpdateRequired : LobbyScreen.ErrorCantLogin;
                        yield break;
                    }

                    IsCompleted = true;
                    IsSuccessful = true;
                }
            }
        }

        /// <summary>
        /// Switching to any registration type other than 1 erases the cached email and encrypted
        /// password, so silent email login will no longer be attempted.
        /// </summary>
        public override void RegistrationUpdated (int oldType, int newType, PlayerCache cache)
        {
            base.RegistrationUpdated(oldType, newType, cache);
            if (newType != 1)
            {
                cache.remoteEmail = null;
                cache.encryptedPassword = null;
            }
        }

        /// <summary>
        /// Sends the user to the lobby scene to register.
        /// </summary>
        protected override void WantToRegister()
        {
            Loader.LoadLevel("lobby");
        }

        /// <summary>
        /// Hides the register caption and shows the profile caption and icon 1 before the base
        /// class finishes configuring the button.
        /// </summary>
        public override void ConfigureButton(PPButtonBase b, PPTextMesh register, PPTextMesh profile, PPSprite icon, Popup popup)
        {
            register.opacity = 0F;
            profile.opacity = 1F;

            icon.gameObject.SetActive(true);
            icon.Play(GetIcon(1));

            base.ConfigureButton(b, register, profile, icon, popup);
        }

        /// <summary>
        /// Asks for confirmation; only a Yes answer shares the store link, whose referrer parameter
        /// carries the current player's userId.
        /// </summary>
        public override void InviteFriends(CityMan man)
        {
            var popup = PromptPopup.Create(Localization.GetMessage("EmailRegisterProvider.InviteFriends"), 1F, 1F);
            popup.onResult = (p) => {
                if (p.result == PromptPopupResult.Yes)
                {
                    string title = Localization.GetMessage("EmailRegisterProvider.FriendsMessage");
                    string link = string.Format("https://play.google.com/store/apps/details?id=com.example.game&referrer=utm_medium%3demail_share%26utm_source%3d{0}", Player.current.userId);

                    PlatformUtilities.Share(null, link, title);
                }
            };
        }

        /// <summary>
        /// Returns an operation that is already complete and successful, holding two entries that
        /// differ only in isFemale.
        /// </summary>
        public override RegisterProviderOperationFriends GetInvitees()
        {
            var operation = new FriendsOperation();
            operation.data = new FriendData[2];
            operation.data[0].isFemale = true;
            operation.data[1].isFemale = false;
            operation.IsCompleted = true;
            operation.IsSuccessful = true;
            return operation;
        }

        /// <summary>
        /// The object initializer runs after the constructor, so the constructor's false
        /// IsCompleted is overwritten and the caller receives an operation that is already complete
        /// and unsuccessful.
        /// </summary>
        public override RegisterProviderOperation GetAppUsersFriends(List<MyFriends> friends, MonoBehaviour host)
        {
            return new AppUsersFriendsOperation()
                {
                    IsCompleted = true,
                    IsSuccessful = false,
                };
        }

        /// <summary>
        /// Deleting the salt makes later LoginOperation runs fail at the HasSalt check.
        /// </summary>
        public override void Disconnect(bool notify)
        {
            PlatformExtrasManager.current.DeleteSalt();
        }

        private class AppUsersFriendsOperation : RegisterProviderOperation
        {
            public AppUsersFriendsOperation() : base()
            {
                IsCompleted = false;
                IsSuccessful = false;
            }
        }

        private class RegOperation : RegisterProviderOperation
        {
            public RegOperation() : base()
            {
            }
        }

        private class NewGameOperation : RegisterProviderOperation
        {
            string _name;
            string _email;
            string _password;

            public NewGameOperation(string name, string email, string password) : base()
            {
                IsCompleted = false;
                IsSuccessful = false;
                _name = name;
                _email = email;
                _password = password;
            }

            /// <summary>
            /// After the request finishes, an alert is shown and the coroutine waits until the
            /// popup object is destroyed (Unity's bool conversion turns false then). Completion
            /// flags are therefore set only after the user dismisses the alert.
            /// </summary>
            public IEnumerator StartNewGame()
            {
                using (var r = Remote.current.RegisterEmail(_name, _email, _password))
                {
                    while (r.status == RemoteRequestStatus.Working) yield return null;
                    if (r.status != RemoteRequestStatus.Success)
                    {
                        var pop = AlertPopup.Create(Localization.GetMessage("EmailRegisterProvider.CantRegister"));
                        while (pop) yield return null;
                        IsCompleted = true;
                        IsSuccessful = false;
                        yield break;
                    }
                    else
                    {
                        var pop = AlertPopup.Create(Localization.GetMessage("EmailRegisterProvider.RegistrationComplete"));
                        while (pop) yield return null;
                        IsCompleted = true;
                        IsSuccessful = true;
                        yield break;
                    }
                }
            }
        }

        /// <summary>
        /// Email registration needs no asynchronous setup, so the provider reports itself
        /// initialized at once.
        /// </summary>
        public override void DoAwake()
        {
            isInitialized = true;
        }

        private class FriendsOperation : RegisterProviderOperationFriends
        {
            public FriendsOperation() : base()
            {
            }
        }

        /// <summary>
        /// RequestCoroutine returns null, so no coroutine is started and the operation is already
        /// complete and unsuccessful when it is returned.
        /// </summary>
        public override RegisterProviderOperationPhoto GetPhotoUser(MonoBehaviour mono)
        {
            var o = new PhotoOperation();
            var e = o.RequestCoroutine();
            if (e != null)
            {
                mono.StartCoroutine(e);
            }
            return o;
        }

        private class PhotoOperation : RegisterProviderOperationPhoto
        {
            public PhotoOperation() : base()
            {
                IsCompleted = false;
                IsSuccessful = false;
                imageUrl = string.Empty;
                name = string.Empty;
            }

            /// <summary>
            /// Contains no yield, so this is an ordinary method: its body runs at the call and sets
            /// the final flags before returning null.
            /// </summary>
            public IEnumerator RequestCoroutine()
            {
                IsCompleted = true;
                IsSuccessful = false;
                imageUrl = string.Empty;
                name = string.Empty;
                return null;
            }
        }

        public override RegisterProviderOperation JoinGameGroup()
        {
            var op = new JoinGameGroupOperation();
            op.Request();
            return op;
        }

        private class JoinGameGroupOperation : RegisterProviderOperation
        {
            public JoinGameGroupOperation()
                : base()
            {
                IsCompleted = false;
                IsSuccessful = false;
            }

            /// <summary>
            /// Chooses the page by current locale, one for Russian and another for every other
            /// language, and reports success as soon as the URL is opened.
            /// </summary>
            public void Request()
            {
                if(Localization.currentLocale == SystemLanguage.Russian)
                {
                    PlatformUtilities.OpenUrl("https://vk.com/example_game_group");
                }
                else
                {
                    PlatformUtilities.OpenUrl("https://www.facebook.com/examplegamepage");
                }
                IsCompleted = true;
                IsSuccessful = true;
            }
        }

        public override RegisterProviderOperation JoinPlatformGroup()
        {
            var op = new JoinPlatformGroupOperation();
            op.Request();
            return op;
        }

        private class JoinPlatformGroupOperation : RegisterProviderOperation
        {
            public JoinPlatformGroupOperation()
                : base()
            {
                IsCompleted = false;
                IsSuccessful = false;
            }

            /// <summary>
            /// Opens one fixed page regardless of locale and reports success immediately.
            /// </summary>
            public void Request()
            {
                PlatformUtilities.OpenUrl("https://vk.com/vkgames");
                IsCompleted = true;
                IsSuccessful = true;
            }
        }
    }
}
