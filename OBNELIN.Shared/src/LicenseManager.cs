// LicenseManager: stand-in for the licence back end (dongle containers and licence server) that
// the product's licence manager queries. Neither can be had here: no licence container is found
// and a licence server always refuses, so every feature reads as not licensed and every check
// stays in force.
using System;
using System.Collections.Generic;
using System.Linq;

namespace OBNELIN.Shared
{
    /// <summary>
    /// Products whose licence features can be listed
    /// </summary>
    public enum LicenceProduct
    {
        All = 0,
        Base = 1,
        Marker = 2,
    }

    /// <summary>
    /// One licensed feature of one licence container
    /// </summary>
    public class ProductItem
    {
        public string SerialNumber { get; set; }
        public LicenceProduct Product { get; set; }
        public LicenseFeature Feature { get; set; }
        public string Text { get; set; }
        public DateTime MaintenanceStart { get; set; }
        public DateTime MaintenanceEnd { get; set; }
    }

    /// <summary>
    /// Thrown by <see cref="ILicenseManager.CheckFeature"/> when a feature is not enabled
    /// </summary>
    public class NotLicensedException : Exception
    {
        public LicenseFeature Feature { get; }

        public NotLicensedException(LicenseFeature feature, string status)
            : base($"Feature {feature} is not licensed: {status}")
        {
            Feature = feature;
        }
    }

    /// <summary>
    /// Licence manager without any licence container: see the note at the top of this file.
    /// </summary>
    public class LicenseManager : ILicenseManager
    {
        private string _licenceServer;

        public void SetLicenceServer(string licenceServer) => _licenceServer = licenceServer;

        private string Status => string.IsNullOrWhiteSpace(_licenceServer)
            ? "No licence container found"
            : "No licence container found, licence server " + _licenceServer + " refused";

        public string ActivateLicence(string path) => throw new NotLicensedException(LicenseFeature.None, Status);

        public void CheckFeature(LicenseFeature feature)
        {
            if (!IsFeatureEnabled(feature, out string status))
                throw new NotLicensedException(feature, status);
        }

        public string GenerateLicenceRequest(string path) => throw new NotLicensedException(LicenseFeature.None, Status);

        public ISet<(string SN, string ND, LicenseType type)> GetContainters() => new HashSet<(string SN, string ND, LicenseType type)>();

        public IEnumerable<ProductItem> GetProductItems(LicenceProduct product = LicenceProduct.All) => Enumerable.Empty<ProductItem>();

        public bool IsFeatureEnabled(LicenseFeature feature) => IsFeatureEnabled(feature, out _);

        public bool IsFeatureEnabled(LicenseFeature feature, out string status)
        {
            status = Status;
            return false;
        }

        public void ReturnLicence(string ID) => throw new NotLicensedException(LicenseFeature.None, Status);
    }
}
