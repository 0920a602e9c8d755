/*
 * Reads product facts from an InstallationProduct.xml file. The file is loaded at the first member
 * read and the parsed root is reused afterwards, so a missing or malformed file throws at that
 * first read rather than in the constructor.
 */
namespace Pylon.Setup.Model.Services
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Xml.Linq;

    /// <summary>
    /// Reads the product description InstallationProduct.xml.
    /// </summary>
    public class ProductService : IProductService
    {
        private readonly string installationProductXmlPath;

        private XElement product;

        public ProductService(string installationProductXmlPath)
        {
            this.installationProductXmlPath = installationProductXmlPath;
        }

        /// <summary>
        /// A missing attribute yields null through the explicit string conversion.
        /// </summary>
        public string Name => (string)this.Product.Attribute("Name");

        public string MinimumVersionMajor => (string)this.Product.Attribute("MinimumVersionMajor");

        public string DefaultInstallFolder => (string)this.Product.Attribute("InstallFolder");

        /// <summary>
        /// Built anew on each read; a repeated or missing process Name makes ToDictionary throw.
        /// </summary>
        public IDictionary<string, string> BlockingProcesses =>
            this.Product.Elements("BlockingProcesses").Elements("Process").ToDictionary(p => (string)p.Attribute("Name"), p => (string)p.Attribute("Title"));

        private XElement Product => this.product ?? (this.product = XDocument.Load(this.installationProductXmlPath).Root);

        public CustomProfile GetCustomProfile()
        {
            var profile = new CustomProfile();
            // With no CustomProfile element, the profile has no units.
            foreach (var unit in this.Product.Elements("CustomProfile").Elements("Unit"))
            {
                profile.Units.Add(new ProductUnit { Name = (string)unit.Attribute("Name"), Description = (string)unit.Attribute("Description") });
            }

            return profile;
        }
    }
}
