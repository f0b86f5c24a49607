namespace TimeViewer.Models
{
    /// <summary>
    /// One remote desktop login of a customer, saved as one MstscInfo element.
    /// </summary>
    public class MstscInfo
    {
        /// <summary>
        /// Host Ip
        /// </summary>
        public string Ip { get; set; }

        /// <summary>
        /// User Name
        /// </summary>
        public string Username { get; set; }

        /// <summary>
        /// Password
        /// </summary>
        public string Password { get; set; }
    }
}
