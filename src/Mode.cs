/// <summary>
/// What to do when a sticker is put on.
/// </summary>
public enum Mode { Auto, Overwrite, Read, Blank, Scan }
