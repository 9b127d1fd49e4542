/// <summary>
/// Protected storage of one serialized secret: the account session or the licence vault. Load
/// returns null when nothing is stored.
/// </summary>
interface IAccountTokenStore
{
    byte[]? Load();

    void Save(byte[] value);

    void Clear();
}
