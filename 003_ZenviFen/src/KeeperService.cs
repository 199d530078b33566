/*
 * Exposes a WCF duplex service that forwards client calls to the static App and pushes heartbeats,
 * logs and other notices back over each session's callback channel. A client opens a session, can
 * fetch the RSA public key and register an RSA-encrypted AES session key, then logs in.
 * InvokeEnvelope lets only logged-in sessions reach App. When a session key exists, passwords and
 * keys are decrypted from, or encrypted for, that session around each App call. Callbacks, logins
 * and session keys are static and shared by all instances and threads, and a callback that throws
 * is dropped along with its login.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using System.Timers;
using BrivaLin;
using BrivaLin.Data;
using KeeperDirectoryServices.DataAccess;
using KeeperSecurity.Utils;

namespace ZenviFen
{
    /// <summary>
    /// Multiple concurrency lets WCF run several calls at once on different threads, which is why
    /// the shared static state below is either locked or concurrent.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class KeeperService : IKeeperService, IKeeperServiceV1
    {
        /// <summary>
        /// Keyed by WCF session id. Entries are added by OpenSession and removed by CloseSession or
        /// when a push to that client throws.
        /// </summary>
        private static readonly ConcurrentDictionary<string, IKeeperServiceCallback> Callbacks;
        /// <summary>
        /// Holds the ids of sessions that passed Login. It is a plain HashSet, so every access
        /// takes lock(Sessions).
        /// </summary>
        private static readonly ISet<string> Sessions;
        /// <summary>
        /// Holds the AES key for each session. SetSessionKey uses TryAdd, so a session keeps its
        /// first key, and CloseSession removes it.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte[]> SessionKeys;

        /// <summary>
        /// Created by the first OpenSession and then fires every five seconds to broadcast a
        /// heartbeat.
        /// </summary>
        public static volatile System.Timers.Timer HeartBeatTimer;
        /// <summary>
        /// Must be assigned before clients call in; while it is null, every operation ends in a
        /// FaultException with code AppFault.
        /// </summary>
        public static IKeeperServiceV1 App = null;

        /// <summary>
        /// Stays null when both constructions fail. GetPublicKey then returns null and
        /// SetSessionKey returns false, so no session key is stored and values pass through
        /// undecrypted.
        /// </summary>
        public static readonly RSACryptoServiceProvider RsaProvider;

        /// <summary>
        /// First tries to open the existing key in the named container. On CryptographicException
        /// it retries with only NoPrompt, which lets the provider create and keep a 2048-bit key in
        /// that container.
        /// </summary>
        static KeeperService()
        {
            Callbacks = new ConcurrentDictionary<string, IKeeperServiceCallback>();
            Sessions = new HashSet<string>();
            SessionKeys = new ConcurrentDictionary<string, byte[]>();

            var param = new CspParameters
            {
                KeyContainerName = "NorraRaContainer",
                Flags = CspProviderFlags.UseExistingKey
            };

            try
            {
                RsaProvider = new RSACryptoServiceProvider(2048, param);
            }
            catch (CryptographicException)
            {
                param.Flags = CspProviderFlags.NoPrompt;
                try
                {
                    RsaProvider = new RSACryptoServiceProvider(2048, param);
                }
                catch (Exception)
                {
                    // no key simply will not be encrypted password
                }
            }
            catch (Exception)
            {
                // no key simply will not be encrypted password
            }
        }

        /// <summary>
        /// Bound to whichever instance created the timer; it only forwards to the static broadcast.
        /// </summary>
        private void OnHeartBeatTimerElapsed(object sender, ElapsedEventArgs e)
        {
            SendHeartBeat();
        }

        /// <summary>
        /// Invokes the action on each registered callback in turn, over a snapshot of the keys so
        /// concurrent adds and removes don't disturb the loop. Any callback that throws is treated
        /// as gone: after the loop it is removed from Callbacks and its login is cleared from
        /// Sessions. SessionKeys entries are left in place.
        /// </summary>
        private static void CallbackEnvelope(Action<IKeeperServiceCallback> action)
        {
            var ids = new List<string>();
            foreach (var id in Callbacks.Keys.ToArray())
            {
                try
                {
                    if (Callbacks.TryGetValue(id, out var callback))
                    {
                        action?.Invoke(callback);
                    }
                }
                catch (Exception)
                {
                    ids.Add(id);
                }
            }

            foreach (var id in ids)
            {
                Callbacks.TryRemove(id, out var _);
            }

            lock (Sessions)
            {
                Sessions.ExceptWith(ids);
            }
        }

        /// <summary>
        /// Each Send method broadcasts one callback operation to all registered clients and can be
        /// called from any thread, including the timer's.
        /// </summary>
        public static void SendHeartBeat()
        {
            CallbackEnvelope(cb => cb.HeartBeat());
        }

        public static void SendLog(SeverityLevel severity, string message)
        {
            CallbackEnvelope(cb => cb.LogMessage(severity, message));
        }

        public static void SendShutdown(int seconds, string reason)
        {
            CallbackEnvelope(cb => cb.Shutdown(seconds, reason));
        }

        public static void SendRefresh(RefreshType mode, object dataObject, string message = null)
        {
            CallbackEnvelope(cb => cb.Refresh(mode, dataObject, message));
        }

        public static void SendServiceError(ServiceErrorType type)
        {
            CallbackEnvelope(cb => cb.ServiceError(type));
        }

        #region IKeeperService

        /// <summary>
        /// Registers the caller's callback, clears any earlier login for this session id so the
        /// client must log in again, and starts the heartbeat timer on first use. These steps
        /// happen before the App check, so a call with App unset still leaves the callback
        /// registered.
        /// </summary>
        public void OpenSession()
        {
            var id = OperationContext.Current.SessionId;
            var callback = OperationContext.Current.GetCallbackChannel<IKeeperServiceCallback>();
            Callbacks.TryAdd(id, callback);
            lock (Sessions)
            {
                Sessions.Remove(id);
            }

            if (HeartBeatTimer == null)
            {
                HeartBeatTimer = new System.Timers.Timer(5000);
                HeartBeatTimer.Elapsed += OnHeartBeatTimerElapsed;
                HeartBeatTimer.Enabled = true;
            }

            if (App != null) App.OpenSession();
            else throw new FaultException("App is not set", new FaultCode("AppFault"));
        }

        /// <summary>
        /// Logoff runs first, so with App unset it throws before anything is removed. The callback
        /// and session key are removed only after App.CloseSession returns.
        /// </summary>
        public void CloseSession()
        {
            Logoff();
            if (App != null) App.CloseSession();
            else throw new FaultException("App is not set", new FaultCode("AppFault"));

            Callbacks.TryRemove(OperationContext.Current.SessionId, out var _);
            SessionKeys.TryRemove(OperationContext.Current.SessionId, out var _);
        }

        /// <summary>
        /// With a session key, pass is expected as Base64Url AES ciphertext; if decoding or
        /// decryption fails, pass is used as received. Only a successful App.Login adds the session
        /// to the logged-in set.
        /// </summary>
        public bool Login(string user, string pass, string LdapServer, string LdapPort, bool ssl, bool useGC, int sslCertErrors)
        {
            var id = OperationContext.Current.SessionId;
            if (App != null)
            {
                if (SessionKeys.TryGetValue(id, out var aesKey))
                {
                    try
                    {
                        var plainBytes = CryptoUtils.DecryptAesV2(CryptoUtils.Base64UrlDecode(pass), aesKey, 12);
                        pass = Encoding.UTF8.GetString(plainBytes);
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }

                var loggedIn = App.Login(user, pass, LdapServer, LdapPort, ssl, useGC, sslCertErrors);
                if (loggedIn)
                {
                    lock (Sessions)
                    {
                        Sessions.Add(id);
                    }
                }
                return loggedIn;
            }
            throw new FaultException("App is not set", new FaultCode("AppFault"));
        }

        /// <summary>
        /// The session's login is removed before App is consulted, so it is gone locally even when
        /// the call then throws.
        /// </summary>
        public void Logoff()
        {
            var id = OperationContext.Current.SessionId;
            lock (Sessions)
            {
                Sessions.Remove(id);
            }

            if (App != null) App.Logoff();
            else throw new FaultException("App is not set", new FaultCode("AppFault"));
        }

        /// <summary>
        /// Gatekeeper for every operation after login. It checks App, then reads login membership
        /// under the lock, and runs the action outside the lock. Void operations wrap their call in
        /// a lambda returning true to fit Func&lt;T&gt;.
        /// </summary>
        private T InvokeEnvelope<T>(Func<T> action)
        {
            if (App != null)
            {
                var isLogged = false;
                lock (Sessions)
                {
                    isLogged = Sessions.Contains(OperationContext.Current.SessionId);
                }

                if (isLogged)
                {
                    return action();
                }
                else throw new FaultException("Not logged in", new FaultCode("LoginFault"));
            }
            throw new FaultException("App is not set", new FaultCode("AppFault"));
        }

        /// <summary>
        /// When the session has a key, a non-empty LDAPPass on the settings object App returned is
        /// replaced with its AES ciphertext in Base64Url form before it goes back to the client.
        /// </summary>
        public EnterpriseSettings GetEnterpriseSettings()
        {
            return InvokeEnvelope(() => {
                var settings = App.GetEnterpriseSettings();
                if (SessionKeys.TryGetValue(OperationContext.Current.SessionId, out var aesKey))
                {
                    if (!string.IsNullOrEmpty(settings.LDAPPass))
                    {
                        settings.LDAPPass = CryptoUtils.Base64UrlEncode(CryptoUtils.EncryptAesV2(Encoding.UTF8.GetBytes(settings.LDAPPass), aesKey, 12));
                    }
                }

                return settings;
            });
        }

        /// <summary>
        /// Reverses the encoding done by GetEnterpriseSettings on LDAPPass. If decryption fails,
        /// the value is passed to App as sent.
        /// </summary>
        public void SetEnterpriseSettings(EnterpriseSettings settings)
        {
            InvokeEnvelope(() => {
                if (SessionKeys.TryGetValue(OperationContext.Current.SessionId, out var aesKey))
                {
                    if (!string.IsNullOrEmpty(settings.LDAPPass))
                    {
                        try
                        {
                            var eb = CryptoUtils.Base64UrlDecode(settings.LDAPPass);
                            var pb = CryptoUtils.DecryptAesV2(eb, aesKey, 12);
                            settings.LDAPPass = Encoding.UTF8.GetString(pb);
                        }
                        catch (Exception)
                        {
                            // ignored
                        }
                    }
                }

                App.SetEnterpriseSettings(settings);
                return true;
            });
        }

        /// <summary>
        /// Loads the stored keys, normalises ConfigKey with KPLib.EnsureUrlSafeBase64, decodes it
        /// and encrypts it under the session key. Without a session key, or on any failure, an
        /// empty array is returned, so the plain key bytes are never sent.
        /// </summary>
        public byte[] GetConfigKey()
        {
            return InvokeEnvelope(() => {
                if (SessionKeys.TryGetValue(OperationContext.Current.SessionId, out var aesKey))
                {
                    try
                    {
                        var keys = new KeyValues();
                        keys.LoadKeys();
                        var configKeyBytes = CryptoUtils.Base64UrlDecode(BrivaLin.Data.KPLib.EnsureUrlSafeBase64(keys.ConfigKey));
                        return CryptoUtils.EncryptAesV2(configKeyBytes, aesKey, 12);
                    } catch (Exception)
                    {
                        // ignored
                    }
                }

                return new byte[0];
            });
        }

        /// <summary>
        /// Run through InvokeEnvelope only for its login and App checks; the returned true is
        /// discarded.
        /// </summary>
        public void RequestTeamInfo() => InvokeEnvelope(() =>
        {
            App.RequestTeamInfo();
            return true;
        });

        public void RequestPollingStatus() => InvokeEnvelope(() =>
        {
            App.RequestPollingStatus();
            return true;
        });

        public void RunCycle(bool zeroOverride) => InvokeEnvelope(() =>
        {
            App.RunCycle(zeroOverride);
            return true;
        });

        public ServiceErrorType GetStatus()
        {
            return InvokeEnvelope(() => App.GetStatus());
        }

        public int GetKeeperUserCount()
        {
            return InvokeEnvelope(() => App.GetKeeperUserCount());
        }

        /// <summary>
        /// TreeKey and TransmissionKey arrive as raw encrypted bytes, not Base64Url. Both are
        /// decrypted before either is assigned, so a failure on the second leaves both exactly as
        /// sent.
        /// </summary>
        public void SetBridgeSettings(EntBridgeSettings settings)
        {
            InvokeEnvelope(() => {
                if (SessionKeys.TryGetValue(OperationContext.Current.SessionId, out var aesKey))
                {
                    try
                    {
                        var treeKey = CryptoUtils.DecryptAesV2(settings.TreeKey, aesKey, 12);
                        var tKey = CryptoUtils.DecryptAesV2(settings.TransmissionKey, aesKey, 12);
                        settings.TreeKey = treeKey;
                        settings.TransmissionKey = tKey;
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }

                App.SetBridgeSettings(settings);
                return true;
            });
        }

        public EntBridgeSettings GetBridgeSettings()
        {
            return InvokeEnvelope(() => App.GetBridgeSettings());
        }

        /// <summary>
        /// DevicePrivateKey arrives as raw encrypted bytes; if decryption fails, it is passed to
        /// App unchanged.
        /// </summary>
        public void SetAdminCredential(KeeperAdminLoginInfo loginInfo)
        {
            InvokeEnvelope(() => {
                if (SessionKeys.TryGetValue(OperationContext.Current.SessionId, out var aesKey))
                {
                    try
                    {
                        loginInfo.DevicePrivateKey = CryptoUtils.DecryptAesV2(loginInfo.DevicePrivateKey, aesKey, 12);
                    } catch (Exception)
                    {
                        // ignored
                    }
                }

                App.SetAdminCredential(loginInfo);
                return true;
            });
        }

        /// <summary>
        /// Only the password is decrypted from Base64Url ciphertext. An empty password, or one that
        /// fails to decrypt, is passed to App as given.
        /// </summary>
        public void SetProxyCredentials(string endpoint, string username, string password)
        {
            InvokeEnvelope(() => {
                if (SessionKeys.TryGetValue(OperationContext.Current.SessionId, out var aesKey))
                {
                    try
                    {
                        if (!string.IsNullOrEmpty(password))
                        {
                            password = Encoding.UTF8.GetString(CryptoUtils.DecryptAesV2(CryptoUtils.Base64UrlDecode(password), aesKey, 12));
                        }
                    } catch (Exception)
                    {
                        // ignored
                    }
                }
                App.SetProxyCredentials(endpoint, username, password);
                return true;
            });
        }

        public void DeleteProxyCredentials()
        {
            InvokeEnvelope(() => {
                App.DeleteProxyCredentials();
                return true;
            });
        }

        #endregion

        #region IKeeperServiceV1

        /// <summary>
        /// Exports the public-only CSP blob (false excludes private parameters) in Base64Url form
        /// under the provider lock. When no provider exists, it returns null.
        /// </summary>
        public string GetPublicKey()
        {
            if (RsaProvider == null) return default;
            string realB64;
            lock (RsaProvider)
            {
                var blob = RsaProvider.ExportCspBlob(false);
                realB64 = CryptoUtils.Base64UrlEncode(blob);
            }

            return realB64;
        }

        /// <summary>
        /// Decodes the key, RSA-decrypts it and stores it for this session. It returns false when
        /// there is no provider, when decoding or decryption fails, or when the session already has
        /// a key.
        /// </summary>
        public bool SetSessionKey(string encryptedKey)
        {
            if (RsaProvider == null) return false;
            try
            {
                var encryptedBytes = CryptoUtils.Base64UrlDecode(encryptedKey);
                var clearBytes = Decrypt(encryptedBytes);
                return SessionKeys.TryAdd(OperationContext.Current.SessionId, clearBytes);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Encrypts with OAEP padding (true), under the same lock that guards every use of the
        /// shared provider.
        /// </summary>
        public static byte[] Encrypt(byte[] data)
        {
            lock (RsaProvider)
            {
                return RsaProvider.Encrypt(data, true);
            }
        }

        /// <summary>
        /// Tries OAEP first and falls back to PKCS#1 v1.5 while still holding the lock. If the
        /// fallback also fails, the exception propagates, and SetSessionKey turns it into false.
        /// </summary>
        public static byte[] Decrypt(byte[] data)
        {
            lock (RsaProvider)
            {
                try
                {
                    return RsaProvider.Decrypt(data, true);
                }
                catch (CryptographicException)
                {
                    // client uses pkcs.1 encoding rather OAEP
                    return RsaProvider.Decrypt(data, false);
                }
            }
        }
        #endregion
    }
}
