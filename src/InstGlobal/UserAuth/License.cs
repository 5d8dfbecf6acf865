namespace InstGlobal.UserAuth
{
    /// <summary>
    /// Содержимое лицензионного файла
    /// </summary>
    public class License
    {
        public byte[] Content { get; set; }
    }
}
