using System.Runtime.InteropServices;
using CylaTix.Core;

namespace CylaTix.App;

/// <summary>
/// UI Automation reads of the focused field (and the value-insert lane) through
/// hand-declared COM interfaces. The client is CUIAutomation8, whose IUIAutomation2
/// bounds every cross-process call with a 2 s messaging timeout, so a wedged target
/// app fails the read instead of hanging the paste. Windows only: the callers check
/// OperatingSystem.IsWindows() first, and nothing here runs before the first call.
/// </summary>
public static class Uia
{
    /// <summary>
    /// What the focused element held when it was read, plus the live element for the
    /// later reads of the paste verification and the correction watch.
    /// </summary>
    public sealed class FocusSnapshot
    {
        /// <summary>UIA ControlType id (50004 = Edit, 50030 = Document, ...).</summary>
        public int ControlType { get; internal set; }
        public int ProcessId { get; internal set; }
        /// <summary>The field's text from its start to the caret (selection start); null when the caret is unknown.</summary>
        public string? Before { get; internal set; }
        /// <summary>Up to 64 characters after the caret (selection end); null when the caret is unknown.</summary>
        public string? After { get; internal set; }
        /// <summary>Name, automation id and class name, lowercased and space-joined.</summary>
        public string? FieldHints { get; internal set; }
        public bool ValueWritable { get; internal set; }
        /// <summary>The field's text length; null when the text cannot be read.</summary>
        public int? TextLength { get; internal set; }
        public int SelectedLength { get; internal set; }
        public bool TextPatternReadable { get; internal set; }

        internal IUIAutomationElement Element = null!;
        internal IUIAutomationValuePattern? Value;
        internal IUIAutomationTextPattern? Text;
    }

    public enum ValueInsertResult
    {
        /// <summary>The new value was set and read back holding the text.</summary>
        Inserted,
        /// <summary>SetValue returned but the read-back does not hold the text (silent no-op).</summary>
        ReadBackSilent,
        /// <summary>Not attempted or SetValue failed: nothing was written.</summary>
        NotInserted,
    }

    private const uint MessagingTimeoutMs = 2000;
    private const int AfterChars = 64;
    /// <summary>The value-insert reads and writes back the whole value; longer fields take the Ctrl+V lane.</summary>
    private const int TextReadCap = 20_000;
    private const int UIA_ValuePatternId = 10002;
    private const int UIA_TextPatternId = 10014;
    private const int TextUnit_Character = 0;
    private const int Endpoint_Start = 0;
    private const int Endpoint_End = 1;

    private static IUIAutomation2? _automation;

    private static IUIAutomation2 Automation()
    {
        if (_automation is null)
        {
            // CLSID_CUIAutomation8; the plain CUIAutomation (ff48dba4-...) offers no IUIAutomation2.
            var type = Type.GetTypeFromCLSID(new Guid("E22AD333-B25F-460C-83D0-0581107395C9"), throwOnError: true)!;
            var automation = (IUIAutomation2)Activator.CreateInstance(type)!;
            automation.put_ConnectionTimeout(MessagingTimeoutMs);
            automation.put_TransactionTimeout(MessagingTimeoutMs);
            _automation = automation;
        }
        return _automation;
    }

    /// <summary>Reads the element with keyboard focus; null when there is none or it
    /// cannot be read. <paramref name="full"/> false skips the field hints and the
    /// caret context (Before, After, SelectedLength).</summary>
    public static FocusSnapshot? FocusedElement(bool full = true)
    {
        try
        {
            var element = Automation().GetFocusedElement();
            if (element is null) return null;
            var value = Try(() => element.GetCurrentPattern(UIA_ValuePatternId)) as IUIAutomationValuePattern;
            var text = Try(() => element.GetCurrentPattern(UIA_TextPatternId)) as IUIAutomationTextPattern;
            var snapshot = new FocusSnapshot
            {
                Element = element,
                Value = value,
                Text = text,
                ControlType = element.CurrentControlType,
                ProcessId = element.CurrentProcessId,
                ValueWritable = value is not null && Try(() => value.CurrentIsReadOnly == 0),
                // A zero-length read proves the provider answers TextPattern without pulling the whole text.
                TextPatternReadable = text is not null && Try(() => text.DocumentRange.GetText(0) is not null),
            };
            snapshot.TextLength = TextLengthOf(snapshot);
            if (full)
            {
                snapshot.FieldHints = Try(() => string.Join(' ', element.CurrentName, element.CurrentAutomationId, element.CurrentClassName)
                    .Trim().ToLowerInvariant());
                if (snapshot.TextPatternReadable) Try(() => ReadCaretContext(snapshot, text!));
            }
            return snapshot;
        }
        catch (Exception ex)
        {
            DiagLog.Log($"uia: focused element unreadable ({ex.Message})");
            return null;
        }
    }

    /// <summary>Lane 1 of the paste: splices the text into the field's value at the
    /// caret (replacing the selection), sets it, reads it back, and moves the caret
    /// after the inserted text. <paramref name="newLength"/> is the read-back length.</summary>
    public static ValueInsertResult TryValueInsert(FocusSnapshot focus, string text, out int newLength)
    {
        newLength = 0;
        if (focus.Value is not { } value) return ValueInsertResult.NotInserted;
        try
        {
            var current = value.CurrentValue ?? "";
            if (!PasteLogic.ShouldTryUiaInsert(focus.ValueWritable, focus.Before is not null, current.Length, TextReadCap))
                return ValueInsertResult.NotInserted;
            var (spliced, caret) = PasteLogic.SpliceForInsert(current, focus.Before?.Length ?? 0, focus.SelectedLength, text);
            value.SetValue(spliced);
            var readBack = value.CurrentValue ?? "";
            newLength = readBack.Length;
            if (readBack == current || !readBack.Contains(text, StringComparison.Ordinal))
                return ValueInsertResult.ReadBackSilent;
            if (focus.Text is { } textPattern) Try(() => PlaceCaret(textPattern, caret));
            return ValueInsertResult.Inserted;
        }
        catch (Exception ex)
        {
            DiagLog.Log($"uia: value-insert failed ({ex.Message})");
            return ValueInsertResult.NotInserted;
        }
    }

    /// <summary>The pinned field's current text length; null when it cannot be read.</summary>
    public static int? TextLengthOf(FocusSnapshot focus) => TextOf(focus)?.Length;

    /// <summary>False when the focused element cannot be had within the timeout (the
    /// focused app has stopped answering) or nothing has focus.</summary>
    public static bool FocusStillExists() => Try(() => Automation().GetFocusedElement() is not null);

    /// <summary>The pinned field's whole text: TextPattern first, then ValuePattern;
    /// null when neither can be read.</summary>
    public static string? TextOf(FocusSnapshot? focus)
    {
        if (focus is null) return null;
        return (focus.Text is { } textPattern ? Try(() => textPattern.DocumentRange.GetText(-1)) : null)
            ?? (focus.Value is { } value ? Try(() => value.CurrentValue) : null);
    }

    private static bool ReadCaretContext(FocusSnapshot snapshot, IUIAutomationTextPattern textPattern)
    {
        var selections = textPattern.GetSelection();
        if (selections.Length == 0) return false;
        var selection = selections.GetElement(0);
        var head = textPattern.DocumentRange;
        head.MoveEndpointByRange(Endpoint_End, selection, Endpoint_Start);
        var tail = textPattern.DocumentRange;
        tail.MoveEndpointByRange(Endpoint_Start, selection, Endpoint_End);
        snapshot.Before = head.GetText(-1);
        snapshot.After = tail.GetText(AfterChars);
        snapshot.SelectedLength = selection.GetText(-1)?.Length ?? 0;
        return true;
    }

    private static bool PlaceCaret(IUIAutomationTextPattern textPattern, int caret)
    {
        var range = textPattern.DocumentRange;
        range.MoveEndpointByRange(Endpoint_End, range, Endpoint_Start);
        range.Move(TextUnit_Character, caret);
        range.Select();
        return true;
    }

    /// <summary>One UIA read that may fail (provider gone, timeout, pattern refused): the default then.</summary>
    private static T? Try<T>(Func<T> read)
    {
        try { return read(); }
        catch (Exception) { return default; }
    }

    // IUIAutomation2 repeats IUIAutomation's 55 methods before its own six; only
    // GetFocusedElement and the two timeout setters are called, the rest hold their slots.
    [ComImport]
    [Guid("34723AFF-0C9D-49D0-9896-7AB52DF8CD8A")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IUIAutomation2
    {
        void CompareElements(); void CompareRuntimeIds(); void GetRootElement(); void ElementFromHandle(); void ElementFromPoint();
        IUIAutomationElement? GetFocusedElement();
        void GetRootElementBuildCache(); void ElementFromHandleBuildCache(); void ElementFromPointBuildCache(); void GetFocusedElementBuildCache();
        void CreateTreeWalker(); void get_ControlViewWalker(); void get_ContentViewWalker(); void get_RawViewWalker();
        void get_RawViewCondition(); void get_ControlViewCondition(); void get_ContentViewCondition(); void CreateCacheRequest();
        void CreateTrueCondition(); void CreateFalseCondition(); void CreatePropertyCondition(); void CreatePropertyConditionEx();
        void CreateAndCondition(); void CreateAndConditionFromArray(); void CreateAndConditionFromNativeArray();
        void CreateOrCondition(); void CreateOrConditionFromArray(); void CreateOrConditionFromNativeArray(); void CreateNotCondition();
        void AddAutomationEventHandler(); void RemoveAutomationEventHandler(); void AddPropertyChangedEventHandlerNativeArray();
        void AddPropertyChangedEventHandler(); void RemovePropertyChangedEventHandler(); void AddStructureChangedEventHandler();
        void RemoveStructureChangedEventHandler(); void AddFocusChangedEventHandler(); void RemoveFocusChangedEventHandler();
        void RemoveAllEventHandlers(); void IntNativeArrayToSafeArray(); void IntSafeArrayToNativeArray(); void RectToVariant();
        void VariantToRect(); void SafeArrayToRectNativeArray(); void CreateProxyFactoryEntry(); void get_ProxyFactoryMapping();
        void GetPropertyProgrammaticName(); void GetPatternProgrammaticName(); void PollForPotentialSupportedPatterns();
        void PollForPotentialSupportedProperties(); void CheckNotSupported(); void get_ReservedNotSupportedValue();
        void get_ReservedMixedAttributeValue(); void ElementFromIAccessible(); void ElementFromIAccessibleBuildCache();
        void get_AutoSetFocus(); void put_AutoSetFocus();
        void get_ConnectionTimeout(); void put_ConnectionTimeout(uint timeout);
        void get_TransactionTimeout(); void put_TransactionTimeout(uint timeout);
    }

    // Vtable subset up to CurrentClassName.
    [ComImport]
    [Guid("D22108AA-8AC5-49A5-837B-37BBB3D7591E")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IUIAutomationElement
    {
        void SetFocus(); void GetRuntimeId(); void FindFirst(); void FindAll(); void FindFirstBuildCache(); void FindAllBuildCache();
        void BuildUpdatedCache(); void GetCurrentPropertyValue(); void GetCurrentPropertyValueEx(); void GetCachedPropertyValue();
        void GetCachedPropertyValueEx(); void GetCurrentPatternAs(); void GetCachedPatternAs();
        [return: MarshalAs(UnmanagedType.IUnknown)]
        object? GetCurrentPattern(int patternId);
        void GetCachedPattern(); void GetCachedParent(); void GetCachedChildren();
        int CurrentProcessId { get; }
        int CurrentControlType { get; }
        void get_CurrentLocalizedControlType();
        string? CurrentName { [return: MarshalAs(UnmanagedType.BStr)] get; }
        void get_CurrentAcceleratorKey(); void get_CurrentAccessKey(); void get_CurrentHasKeyboardFocus();
        void get_CurrentIsKeyboardFocusable(); void get_CurrentIsEnabled();
        string? CurrentAutomationId { [return: MarshalAs(UnmanagedType.BStr)] get; }
        string? CurrentClassName { [return: MarshalAs(UnmanagedType.BStr)] get; }
    }

    // Vtable subset: SetValue, CurrentValue, CurrentIsReadOnly (BOOL).
    [ComImport]
    [Guid("A94CD8B1-0844-4CD6-9D2D-640537AB39E9")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IUIAutomationValuePattern
    {
        void SetValue([MarshalAs(UnmanagedType.BStr)] string value);
        string? CurrentValue { [return: MarshalAs(UnmanagedType.BStr)] get; }
        int CurrentIsReadOnly { get; }
    }

    // Vtable subset up to DocumentRange (a fresh range on every read).
    [ComImport]
    [Guid("32EBA289-3583-42C9-9C59-3B6D9A1E9B6A")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IUIAutomationTextPattern
    {
        void RangeFromPoint(); void RangeFromChild();
        IUIAutomationTextRangeArray GetSelection();
        void GetVisibleRanges();
        IUIAutomationTextRange DocumentRange { get; }
    }

    [ComImport]
    [Guid("CE4AE76A-E717-4C98-81EA-47371D028EB6")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IUIAutomationTextRangeArray
    {
        int Length { get; }
        IUIAutomationTextRange GetElement(int index);
    }

    // Vtable subset up to Select. Endpoints: 0 = start, 1 = end; text unit 0 = character.
    [ComImport]
    [Guid("A543CC6A-F4AE-494B-8239-C814481187A8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IUIAutomationTextRange
    {
        void Clone(); void Compare(); void CompareEndpoints(); void ExpandToEnclosingUnit(); void FindAttribute(); void FindText();
        void GetAttributeValue(); void GetBoundingRectangles(); void GetEnclosingElement();
        [return: MarshalAs(UnmanagedType.BStr)]
        string? GetText(int maxLength);
        int Move(int unit, int count);
        void MoveEndpointByUnit();
        void MoveEndpointByRange(int endpoint, IUIAutomationTextRange range, int targetEndpoint);
        void Select();
    }
}
