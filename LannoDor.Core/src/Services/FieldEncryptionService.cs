using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using LannoDor.Client.Interfaces;
using LannoDor.Core.Extensions;
using LannoDor.Logging;

namespace LannoDor.Core.Services
{
    /// <summary>
    /// Service for encrypting and decrypting sensitive field values using AES-256.
    /// Keys are hardware-backed (Keychain on iOS, EncryptedSharedPreferences on Android).
    /// Cross-device decryption is not supported (fresh install generates new keys).
    /// </summary>
    public class FieldEncryptionService : IFieldEncryptionService
    {
        /// <summary>
        /// Renaming these storage keys makes existing ciphertext unreadable, because a new key and
        /// IV would be generated.
        /// </summary>
        private const string KeyStorageKey = "field_encryption_key";
        private const string IvStorageKey = "field_encryption_iv";
        /// <summary>
        /// Marks a value written with its own IV in front of the ciphertext; values without it were
        /// written with the stored IV and still decrypt with it. The colon never occurs in base64.
        /// </summary>
        private const string OwnIvPrefix = "iv:";

        private readonly ISecureStorageService _secureStorage;
        private readonly ILogger _logger;
        private byte[] _key;
        private byte[] _iv;
        /// <summary>
        /// Volatile so the fast path in InitializeAsync sees the flag set by the initialization
        /// task running on another thread.
        /// </summary>
        private volatile bool _initialized;
        private Task _initializationTask;
        private readonly object _initLock = new();

        public FieldEncryptionService(
            ISecureStorageService secureStorage,
            ILoggerFactory loggerFactory)
        {
            _secureStorage = secureStorage;
            _logger = loggerFactory.GetLogger<FieldEncryptionService>();
        }

        /// <summary>
        /// Initialize encryption keys from secure storage or generate new ones.
        /// </summary>
        public Task InitializeAsync()
        {
            if (_initialized)
            {
                return Task.CompletedTask;
            }

            lock (_initLock)
            {
                // A faulted task is replaced so a later call can retry; a running or completed
                // task is shared by all callers.
                if (_initializationTask == null || _initializationTask.IsFaulted)
                {
                    _initializationTask = InitializeCoreAsync();
                }
                return _initializationTask;
            }
        }

        private async Task InitializeCoreAsync()
        {
            var readFailed = false;
            try
            {
                // Load existing keys
                var keyBase64 = await _secureStorage.GetValue(KeyStorageKey, null).ConfigureAwait(false);
                var ivBase64 = await _secureStorage.GetValue(IvStorageKey, null).ConfigureAwait(false);

                // Both values must be present. If only one is stored, both are regenerated, and
                // data encrypted under the old key no longer decrypts.
                if (!string.IsNullOrEmpty(keyBase64) && !string.IsNullOrEmpty(ivBase64))
                {
                    // Invalid base64 throws here and is handled below like a load failure.
                    _key = Convert.FromBase64String(keyBase64);
                    _iv = Convert.FromBase64String(ivBase64);
                }
            }
            catch (Exception ex)
            {
                // If loading keys fails (corrupted storage, permission issue),
                // fall through to generation. Log but don't rethrow.
                _logger.Warn(ex, "Failed to load encryption keys from secure storage, will regenerate");
                // Only stored values that are not valid base64 are replaced; after a read error
                // the new keys stay in memory, so the stored ones are not overwritten.
                readFailed = ex is not FormatException;
                _key = null;
                _iv = null;
            }

            // Also reached when the catch cleared the fields, so a read error leads to new keys,
            // not a hard failure.
            if (_key == null || _iv == null)
            {
                // Generate new AES-256 key and IV
                using var aes = Aes.Create();
                aes.KeySize = 256;
                aes.GenerateKey();
                aes.GenerateIV();

                _key = aes.Key;
                _iv = aes.IV;

                try
                {
                    // Store in secure storage (hardware-backed on iOS/Android)
                    if (!readFailed)
                    {
                        await _secureStorage.SetValue(KeyStorageKey, Convert.ToBase64String(_key)).ConfigureAwait(false);
                        await _secureStorage.SetValue(IvStorageKey, Convert.ToBase64String(_iv)).ConfigureAwait(false);
                    }
                }
                catch (Exception ex)
                {
                    // If we can't persist the keys, we still have them in memory for this session.
                    // Next startup will regenerate, which is safe (records will fail to decrypt, but no crash).
                    _logger.Warn(ex, "Failed to persist encryption keys to secure storage, keys will be regenerated on next startup");
                }
            }

            // Set only after the key and IV are assigned, so readers never see the flag without
            // them.
            _initialized = true;
        }

        /// <summary>
        /// Encrypt a plain text string.
        /// Returns null if plainText is null or empty.
        /// </summary>
        public string Encrypt(string plainText)
        {
            if (string.IsNullOrEmpty(plainText))
            {
                return null;
            }

            EnsureInitialized();

            // A fresh IV for every value, stored in front of the ciphertext, so identical
            // plaintexts give different ciphertext.
            using var aes = Aes.Create();
            aes.Key = _key;
            aes.GenerateIV();

            using var encryptor = aes.CreateEncryptor();

            var plainBytes = Encoding.UTF8.GetBytes(plainText);
            var encryptedBytes = encryptor.TransformFinalBlock(plainBytes, 0, plainBytes.Length);

            return OwnIvPrefix + Convert.ToBase64String([.. aes.IV, .. encryptedBytes]);
        }

        /// <summary>
        /// Decrypt a cipher text string.
        /// Returns null if cipherText is null.
        /// Throws CryptographicException if decryption fails (e.g., key mismatch).
        /// </summary>
        public string Decrypt(string cipherText)
        {
            // An empty string also returns null, so Encrypt and Decrypt both map null and empty to
            // null.
            if (string.IsNullOrEmpty(cipherText))
            {
                return null;
            }

            EnsureInitialized();

            using var aes = Aes.Create();
            aes.Key = _key;
            var ownIv = cipherText.StartsWith(OwnIvPrefix, StringComparison.Ordinal);

            // Throws FormatException for text that is not base64, in addition to the
            // CryptographicException on a key mismatch.
            var cipherBytes = Convert.FromBase64String(ownIv ? cipherText.Substring(OwnIvPrefix.Length) : cipherText);
            var ivLength = ownIv ? aes.BlockSize / 8 : 0;
            aes.IV = ownIv ? cipherBytes[..ivLength] : _iv;

            using var decryptor = aes.CreateDecryptor();
            var decryptedBytes = decryptor.TransformFinalBlock(cipherBytes, ivLength, cipherBytes.Length - ivLength);

            return Encoding.UTF8.GetString(decryptedBytes);
        }

        private void EnsureInitialized()
        {
            if (_initialized)
            {
                return;
            }

            // If not initialized, attempt synchronous initialization.
            // This handles cases where encryption is called before app startup completes.
            _logger.Warn("FieldEncryptionService not yet initialized, initializing synchronously");
            // Blocks the calling thread until secure storage responds; the awaits use
            // ConfigureAwait(false), so they do not need the caller's context.
            InitializeAsync().SafeWait(null, "FieldEncryptionService synchronous initialization failed");

            // The flag is still false only if initialization failed, which is logged by SafeWait
            // rather than thrown.
            if (!_initialized)
            {
                throw new InvalidOperationException(
                    "FieldEncryptionService failed to initialize. Check logs for secure storage errors.");
            }
        }
    }
}
