/*
 * Holds two things. The first is the processed transparent signature image with its pixel size,
 * mirrored to a per-user disk cache keyed by the SHA-256 of the source bytes. The second is the
 * set of placed signatures, grouped by page number. The page map is concurrent, and each page's
 * list is locked for every read or change. GetSignaturesForPage and GetAllSignatures hand out new
 * collections, while GetSignature returns the item held in the repository.
 */
using System.Collections.Concurrent;
using System.Drawing;
using System.IO;
using System.Security.Cryptography;
using PDFToolkit.Models;
using PDFToolkit.Utils;

namespace PDFToolkit.Services
{
    public class SignatureRepository
    {
        private readonly Logger _logger = Logger.Instance;
        private readonly ConcurrentDictionary<int, List<SignatureItem>> _pageSignatures = new();

        /// <summary>
        /// In-memory copy of the last processed or loaded image; null until one is cached or
        /// loaded, and again after ClearCache.
        /// </summary>
        private byte[] _cachedTransparentPng;
        private string _cacheKey;
        private int _transparentWidth;
        private int _transparentHeight;

        /// <summary>
        /// Sits under the user's local application data folder and is created by the constructor.
        /// </summary>
        private static readonly string CacheDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "PDFToolkit", "SignatureCache");

        public SignatureRepository()
        {
            Directory.CreateDirectory(CacheDirectory);
        }

        /// <summary>
        /// Memory is updated first, so a failed disk write only loses the copy kept across
        /// sessions; it is logged, not thrown.
        /// </summary>
        public void CacheProcessedSignature(byte[] transparentPng, int width, int height, byte[] sourceBytes)
        {
            _cachedTransparentPng = transparentPng;
            _transparentWidth = width;
            _transparentHeight = height;
            _cacheKey = ComputeHash(sourceBytes);

            try
            {
                string cachePath = GetCachePath(_cacheKey);
                File.WriteAllBytes(cachePath, transparentPng);
            }
            catch (Exception ex)
            {
                _logger.Warning("Failed to cache signature: " + ex.Message);
            }
        }

        public byte[] GetCachedTransparentPng() => _cachedTransparentPng;
        public (int w, int h) GetTransparentSize() => (_transparentWidth, _transparentHeight);

        public bool TryLoadFromCache(byte[] sourceBytes)
        {
            // The same bytes give the same hex key, so a source processed in an earlier session is
            // found here.
            string key = ComputeHash(sourceBytes);
            string cachePath = GetCachePath(key);
            if (File.Exists(cachePath))
            {
                try
                {
                    _cachedTransparentPng = File.ReadAllBytes(cachePath);
                    _cacheKey = key;
                    // Decode the cached PNG in memory to get its own pixel size.
                    using (var ms = new MemoryStream(_cachedTransparentPng))
                    using (var decoded = new System.Drawing.Bitmap(ms))
                    {
                        _transparentWidth = decoded.Width;
                        _transparentHeight = decoded.Height;
                    }
                    return true;
                }
                catch
                {
                    // A file that can't be read or decoded is removed so the next lookup misses
                    // instead of failing again, and its bytes are not kept in memory.
                    ClearCache();
                    // Errors on delete are ignored, and the method still returns false.
                    try { File.Delete(cachePath); } catch { }
                }
            }
            return false;
        }

        public void ClearCache()
        {
            _cachedTransparentPng = null;
            _cacheKey = null;
            _transparentWidth = 0;
            _transparentHeight = 0;
        }

        public void AddSignature(SignatureItem item)
        {
            // Creates the page's list on first use; the lock guards against adds from several
            // threads to the same page.
            var list = _pageSignatures.GetOrAdd(item.PageNumber, _ => new List<SignatureItem>());
            lock (list)
            {
                list.Add(item);
            }
        }

        public void RemoveSignature(string signatureId)
        {
            // Removes every match on every page, since the id alone doesn't say which page holds
            // it.
            foreach (var kvp in _pageSignatures)
            {
                lock (kvp.Value)
                {
                    kvp.Value.RemoveAll(s => s.Id == signatureId);
                }
            }
        }

        public void UpdateSignature(SignatureItem updated)
        {
            // Replaces the first item with the same id in place, keeping its position. Nothing
            // happens if no item matches, and a changed PageNumber does not move the item to
            // another page.
            foreach (var kvp in _pageSignatures)
            {
                lock (kvp.Value)
                {
                    for (int i = 0; i < kvp.Value.Count; i++)
                    {
                        if (kvp.Value[i].Id == updated.Id)
                        {
                            kvp.Value[i] = updated;
                            return;
                        }
                    }
                }
            }
        }

        public SignatureItem GetSignature(string signatureId)
        {
            foreach (var kvp in _pageSignatures)
            {
                lock (kvp.Value)
                {
                    foreach (var s in kvp.Value)
                    {
                        if (s.Id == signatureId) return s;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns a snapshot array, so later changes to the page don't show in it; a page with no
        /// list gives an empty result.
        /// </summary>
        public IReadOnlyList<SignatureItem> GetSignaturesForPage(int pageNumber)
        {
            if (_pageSignatures.TryGetValue(pageNumber, out var list))
            {
                lock (list)
                {
                    return list.ToArray();
                }
            }
            return Array.Empty<SignatureItem>();
        }

        public IReadOnlyList<SignatureItem> GetAllSignatures()
        {
            var result = new List<SignatureItem>();
            foreach (var kvp in _pageSignatures)
            {
                lock (kvp.Value)
                {
                    result.AddRange(kvp.Value);
                }
            }
            return result;
        }

        public void ClearPage(int pageNumber)
        {
            // Drops the page's whole list; the same page number gets a fresh list on its next add.
            _pageSignatures.TryRemove(pageNumber, out _);
        }

        public void ClearAll()
        {
            _pageSignatures.Clear();
        }

        /// <summary>
        /// Returns lowercase hex, 64 characters for the 32-byte hash. If hashing throws, a random
        /// key is returned, so a file written under it won't be found by a later lookup.
        /// </summary>
        private static string ComputeHash(byte[] data)
        {
            try
            {
                using var sha256 = SHA256.Create();
                byte[] hashBytes = sha256.ComputeHash(data);
                var sb = new System.Text.StringBuilder(64);
                foreach (byte b in hashBytes)
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
            catch
            {
                return Guid.NewGuid().ToString("N");
            }
        }

        private static string GetCachePath(string key)
        {
            return Path.Combine(CacheDirectory, key + ".png");
        }
    }
}
