/*
 * Pairs a microphone key with a name, and ToString returns the name for display.
 */
namespace CalnoTo.Bridge {
internal sealed class CaptionMicrophone { public string Key,Name; public override string ToString() { return Name; } }
}
