using System.IO.Packaging;

namespace TorleTor.OpenRevitOleStorage.StructuredStorage
{
    /// <summary>
    ///     The stream base from which <see cref="StorageStreamInfoNode" /> and <see cref="StorageStream" /> derive.
    /// </summary>
    public abstract class StorageStreamBase : StorageBase
    {
        #region Constructors

        /// <summary>
        ///     Initializes a new instance of the <see cref="StorageStreamBase" /> class.
        /// </summary>
        /// <param name="fileName">Fully qualified path and file neam.</param>
        /// <param name="storage">StorageInfo object.</param>
        public StorageStreamBase(
          string fileName,
          StorageInfo storage)
          : base(fileName)
        {
            // Also stores fileName here after passing it to the base constructor.
            FileName = fileName;
            // Storage is the StorageInfo this stream belongs to; it can be replaced later through
            // the setter.
            Storage = storage;
        }
        #endregion

        #region Properties

        /// <summary>
        ///     Gets or sets the associated StorageInfo object.
        /// </summary>
        public StorageInfo Storage { get; set; }
        #endregion
    }
}
