namespace Certificates {
	/// <summary>
	/// The ProductInfo type contains data that identifies this product.
	/// </summary>
	public class ProductInfo {

		public const string ProductIdentifier = "DriveSFTP";

		public const string ServerLabel = "Server";

		/// <summary> The short name of this component </summary>
		public const string ProductTitle = "SFTP Drive";

		public const string ProductFullName = "Example Vendor SFTP Drive";

		/// <summary> The full name of this component. </summary>
		public const string ProductVersionName = "SFTP Drive 2022";

		/// <summary> The full name of this component, with build details. </summary>
		public const string ProductBuildTitle = "SFTP Drive 2022 [Build 8795]";

		/// <summary>
		/// Lowercased by AboutLauncher to form the about page path.
		/// </summary>
		public const string ProductSlug = "SFTPDrive";

		public const string ProductDisplayName = "SFTP Drive 2022";

		/// <summary> The name of the component's publisher. </summary>
		public const string VendorKey = "nsoftware";

		/// <summary> The major version of this product. </summary>
		public const string MajorVersion = "22";

		public const string ReleaseCode = "H";

		public const string VersionString = "22.0";

		/// <summary> The build number of this product. </summary>
		public const string BuildNumber = "8795";

		public const string ProductNumber = "83200";

		public const string EmptyTag = "";

		public const string StarterEditionName = "Starter Edition";

		/// <summary>
		/// Edition prefix, kept separate from ProductIdentifier.
		/// </summary>
		public const string EditionPrefix = "ND";

		/// <summary> The copyright notice. </summary>
		public const string CopyrightNotice = "Copyright (c) 2024 Example Vendor Inc.";

		/// <summary> A trademark string associated with SFTP Drive. </summary>
		public const string TrademarkNotice = "SFTP Drive (TM) is a Trademark of Example Vendor Inc.";

		/// <summary> The name of the component's author. </summary>
		public const string CompanyName = "Example Vendor Inc.";

		/// <summary> The component publisher's website. </summary>
		public const string CompanyWebsite = "www.nsoftware.com";

		public const string CdnHost = "cdn.nsoftware.com";

		/// <summary> An email address associated with technical support. </summary>
		public const string SupportEmail = "support@vallavel.com";

		public const string PersonalLicenseKey = "<LICENSE_KEY>";

		public const string ActivationCode = "<ACTIVATION_CODE>";

		public ProductInfo() {
		}

	}

}
