/// <summary>
/// Holds a status text, a delivery text and a mail flag.
/// </summary>
public sealed class LogWindowState { public string Status, Delivery; public bool Mail; }
