/// <summary>
/// Cache encryption state as explicit 0 to 3, each settled state followed by its in-progress state.
/// </summary>
public enum CacheCryptoStatus : int
{
    Encrypted = 0,
    Encrypting = 1,
    Decrypted = 2,
    Decrypting = 3
}
