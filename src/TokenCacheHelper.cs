/*
 * Persists an MSAL token cache in a file encrypted with Windows DPAPI for the current user.
 * EnableSerialization registers two callbacks. Before each cache access, the file is decrypted and
 * loaded if it exists. After an access that changed the cache, the serialized cache is encrypted
 * and written back. A shared lock keeps reads and writes of the file from overlapping.
 */
using Microsoft.Identity.Client;
using System.Security.Cryptography;
using System.IO;

namespace Uploadbutton
{
    class TokenCacheHelper
    {
        /// <summary>
        /// The path is captured during type initialization, so later changes to
        /// UploadExtensibility._sharePointCache are not picked up.
        /// </summary>
        public static readonly string CacheFilePath = UploadExtensibility._sharePointCache;
        private static readonly object FileLock = new object();

        public static void EnableSerialization(ITokenCache tokenCache)
        {
            tokenCache.SetBeforeAccess(BeforeAccessNotification);
            tokenCache.SetAfterAccess(AfterAccessNotification);
        }

        private static void BeforeAccessNotification(TokenCacheNotificationArgs args)
        {
            lock (FileLock)
            {
                // A missing file passes null, which loads nothing. The false argument keeps
                // entries already in memory instead of clearing them.
                args.TokenCache.DeserializeMsalV3(File.Exists(CacheFilePath)
            ? ProtectedData.Unprotect(File.ReadAllBytes(CacheFilePath),
                                             null,
                                             DataProtectionScope.CurrentUser)
            : null,false);
            }
        }

        private static void AfterAccessNotification(TokenCacheNotificationArgs args)
        {
            if (args.HasStateChanged)
            {
                lock (FileLock)
                {
                    File.WriteAllBytes(CacheFilePath,
                        ProtectedData.Protect(args.TokenCache.SerializeMsalV3(),
                                              null,
                                              DataProtectionScope.CurrentUser)
                        );
                }
            }
        }
    }
}
