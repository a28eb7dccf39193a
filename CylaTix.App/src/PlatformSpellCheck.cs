/*
 * Connects the Windows COM spell checker as TextCleaner.LivingVocabulary. WireIfAvailable installs
 * the delegate only after an en-US checker is obtained; on other platforms, when the factory is
 * missing, when en-US is unsupported, or when creation throws, it logs why and leaves the delegate
 * unset. IsKnownWord memoizes answers in a shared dictionary whose single lock also serializes
 * calls into the COM checker.
 */
using CylaTix.Core;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CylaTix.App;

// Windows's own spell checker via COM ISpellChecker (Win8+), used as the living
// vocabulary behind TextCleaner's plain delegate seam.
public static class PlatformSpellCheck
{
    /// <summary>
    /// One lock guards both the cache and calls into the COM checker.
    /// </summary>
    private static readonly object Lock = new();
    private static readonly Dictionary<string, bool> Cache = new();
    /// <summary>
    /// Stays null until wiring succeeds, and is reset if wiring throws.
    /// </summary>
    private static ISpellChecker? _checker;

    // CLSID_SpellCheckerFactory {7AB36653-1796-484B-BDFA-E74F1DB7C1DC} — wired
    // only on Windows; elsewhere the frozen lexicons stand alone.
    public static void WireIfAvailable()
    {
        if (!OperatingSystem.IsWindows())
        {
            DiagLog.Log("living vocabulary: not Windows — spell checker not wired (tests inject their own)");
            return;
        }
        try
        {
            var type = Type.GetTypeFromCLSID(new Guid("7AB36653-1796-484B-BDFA-E74F1DB7C1DC"));
            if (type is null || Activator.CreateInstance(type) is not ISpellCheckerFactory factory)
            {
                DiagLog.Log("living vocabulary: ISpellCheckerFactory unavailable — frozen lexicons only");
                return;
            }
            // IsSupported writes a nonzero value when en-US checking is installed.
            factory.IsSupported("en-US", out var supported);
            if (supported == 0)
            {
                DiagLog.Log("living vocabulary: en-US spell checking not installed — frozen lexicons only");
                return;
            }
            factory.CreateSpellChecker("en-US", out var checker);
            _checker = checker;
            // The delegate is set after _checker is stored, so IsKnownWord never sees a null
            // checker from a wiring that succeeded.
            TextCleaner.LivingVocabulary = IsKnownWord;
            DiagLog.Log("living vocabulary: ISpellChecker wired (en-US) — the fused-pair veto and the bare-token heal are live");
        }
        catch (Exception e)
        {
            DiagLog.Log("living vocabulary: wiring failed (" + e.Message + ") — frozen lexicons only");
            _checker = null;
        }
    }

    // A single-word check — "does Windows spell this exact string?", memoized.
    private static bool IsKnownWord(string word)
    {
        // An empty string is rejected without touching the cache.
        if (word.Length == 0) return false;
        lock (Lock)
        {
            if (Cache.TryGetValue(word, out var memoized)) return memoized;
        }
        // The lookup and the check run in separate lock sections, so two threads may both check
        // the same uncached word; both then store the same result.
        var known = false;
        try
        {
            var checker = _checker;
            if (checker is not null)
            {
                lock (Lock)
                {
                    checker.Check(word, out var errors);
                    if (errors is not null)
                    {
                        // Next returns 1 (S_FALSE) when there is no error to enumerate, which
                        // means the word is spelled correctly.
                        known = errors.Next(out var error) != 0; // S_FALSE = no spelling errors found
                        if (error is not null) Marshal.ReleaseComObject(error);
                        Marshal.ReleaseComObject(errors);
                    }
                }
            }
        }
        catch (Exception e)
        {
            DiagLog.Log("living vocabulary: check failed for a token (" + e.Message + ") — treating as unknown");
            // The failure falls through to the cache, so the word stays unknown until the cache is
            // cleared.
            known = false;
        }
        lock (Lock)
        {
            // Crude size bound: after more than 10000 entries the whole cache is dropped and
            // rebuilt from scratch.
            if (Cache.Count > 10000) Cache.Clear();
            Cache[word] = known;
        }
        return known;
    }

    // Vtable subset: GetLanguageTag, Check. COM strings are LPWStr.
    [ComImport]
    [Guid("B6FD0B71-E2BC-4653-8D05-F197E412770B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellChecker
    {
        /// <summary>
        /// Declared so that Check falls into the second vtable slot.
        /// </summary>
        void GetLanguageTag([MarshalAs(UnmanagedType.LPWStr)] out string value);
        void Check([MarshalAs(UnmanagedType.LPWStr)] string text, out IEnumSpellingError value);
    }

    [ComImport]
    [Guid("8E018A9D-2415-4677-BF08-794EA61F94BB")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface ISpellCheckerFactory
    {
        /// <summary>
        /// Keeps IsSupported and CreateSpellChecker at their vtable positions.
        /// </summary>
        void GetSupportedLanguages([MarshalAs(UnmanagedType.Interface)] out object value);
        void IsSupported([MarshalAs(UnmanagedType.LPWStr)] string languageTag, out int value);
        void CreateSpellChecker([MarshalAs(UnmanagedType.LPWStr)] string languageTag, out ISpellChecker value);
    }

    // Next: 0 = S_OK (an error exists) | 1 = S_FALSE (no more errors).
    [ComImport]
    [Guid("803E3BD4-2828-4410-8290-418D1D73C762")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IEnumSpellingError
    {
        /// <summary>
        /// PreserveSig returns the raw HRESULT, so S_OK and S_FALSE reach the caller as 0 and 1.
        /// </summary>
        [PreserveSig]
        int Next([MarshalAs(UnmanagedType.Interface)] out object value);
    }
}
