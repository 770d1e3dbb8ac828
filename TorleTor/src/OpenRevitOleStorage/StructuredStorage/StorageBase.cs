namespace TorleTor.OpenRevitOleStorage.StructuredStorage
{
    /// <summary>
    ///     The base of the structured storage classes: the file that they read.
    /// </summary>
    public abstract class StorageBase
    {
        /// <summary>
        ///     Initializes a new instance of the <see cref="StorageBase" /> class.
        /// </summary>
        /// <param name="fileName">Fully qualified path and file name.</param>
        protected StorageBase(string fileName)
        {
            FileName = fileName;
        }

        /// <summary>
        ///     Gets or sets the fully qualified path and file name.
        /// </summary>
        public string FileName { get; protected set; }
    }
}
