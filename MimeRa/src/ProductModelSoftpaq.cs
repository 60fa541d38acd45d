using System;

namespace MimeRa
{
    /// <summary>
    /// ProductModelSoftpaq class which stores information regarding:
    /// ProductId, SystemId, ProductName, OSId, and LangId of a product model/softpaq
    /// </summary>
    public class ProductModelSoftpaq
    {
        //Product ID
        private string productId = string.Empty;
        /// <summary>
        /// All members start as empty strings, never null, unless a caller assigns null.
        /// </summary>
        public string ProductId
        {
            get { return productId; }
            set { productId = value; }
        }

        //System ID
        private string systemId = string.Empty;
        public string SystemId
        {
            get { return systemId; }
            set { systemId = value; }
        }

        //Product Name
        private string productName = string.Empty;
        public string ProductName
        {
            get { return productName; }
            set { productName = value; }
        }

        //Operating System ID
        private string osId = string.Empty;
        public string OSId
        {
            get { return osId; }
            set { osId = value; }
        }

        //Language Id
        private string langId = string.Empty;
        public string LangId
        {
            get { return langId; }
            set { langId = value; }
        }

        //Softpaq Id
        private string id = string.Empty;
        /// <summary>
        /// The only member set by the single-argument constructor.
        /// </summary>
        public string Id
        {
            get { return id; }
            set { id = value; }
        }

        //Softaq Version
        private string version = string.Empty;
        /// <summary>
        /// Kept as text, unlike Driver.Version, so no parsing or ordering is applied to it.
        /// </summary>
        public string Version
        {
            get { return version; }
            set { version = value; }
        }
        /// <summary>
        /// Default constructor
        /// </summary>
        public ProductModelSoftpaq()
        {
        }

        /// <summary>
        /// Softpaq Id constructor
        /// </summary>
        /// <param name="id">softpaq id</param>
        public ProductModelSoftpaq(string id)
        {
            // All other members stay empty strings.
            this.id = id;
        }
    }
}
