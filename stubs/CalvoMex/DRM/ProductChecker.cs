// Stand-in for CalvoMex's licence checker (outside library and licence server, not available):
// it has no key and no enabled feature, and every check fails as a missing key does.
using System;
using System.Collections.Generic;

namespace CalvoMex.DRM
{
    public enum Product
    {
        PellaRen
    }

    public class LicenseChangedEventArgs : EventArgs
    {
    }

    public class ProductChecker
    {
        private readonly Product _product;
        private readonly int _version;

        public ProductChecker(Product product, int version)
        {
            _product = product;
            _version = version;
        }

        // Never raised: no key is ever found, so none can change.
        public event EventHandler<LicenseChangedEventArgs> OnKeyChanged;

        public IReadOnlyCollection<int> EnabledFeatures { get; } = new int[0];

        public void CheckKeyAtStart()
        {
            throw MissingKey();
        }

        public void StartContinuousCheck()
        {
            throw MissingKey();
        }

        private Exception MissingKey()
        {
            return new InvalidOperationException($"No licence key found for {_product} (version {_version}).");
        }
    }
}
