/// <summary>
/// What to do when a sticker is put on.
/// </summary>
public enum Mode { Write, Read, Blank, Scan }
