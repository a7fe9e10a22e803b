using System;

namespace BelleFen.Copyright
{
    /// <summary>
    /// Represents open source licenses that can be associated with software projects.
    /// </summary>
    public enum License
    {
        /// <summary>
        /// The member names must match the embedded resource file names, for example
        /// "Resources.Licenses.MIT.txt". Renaming a member without renaming its resource breaks
        /// LicenseText.
        /// </summary>
        NoLicense,

        PublicDomain,

        /// <summary>
        /// The GNU General Public License is a free, copyleft license.
        /// </summary>
        GPL,

        /// <summary>
        /// The GNU General Public License v2
        /// </summary>
        GPLv2,

        /// <summary>
        /// The GNU General Public License is a free, copyleft license.
        /// </summary>
        GPLv3,

        /// <summary>
        /// The GNU Lesser General Public License is a free, copylefted license used primarily for software libraries.
        /// </summary>
        LGPL,

        /// <summary>
        /// Version 3 of the LGPL
        /// </summary>
        LGPLv3,

        /// <summary>
        /// A BSD license is a simple permissive non-copyleft free software license.
        /// </summary>
        BSD,

        /// <summary>
        /// The modified "3-clause" BSD License (NewBSD)
        /// </summary>
        BSDnew,

        /// <summary>
        /// Members without a summary still need a matching template resource of the same name.
        /// </summary>
        Apache2,

        /// <summary>
        /// The MIT license is a permissive free software licence originating at the Massachusetts Institute of Technology (MIT).
        /// </summary>
        MIT,

        /// <summary>
        /// The Mozilla Public License v2. Version 1 of this license was released on July 2, 1998.
        /// </summary>
        MPLv2,

        MicrosoftPublic,

        Zlib,

        /// <summary>
        /// Adding a member also requires adding a template file for it, embedded as a manifest
        /// resource.
        /// </summary>
        CPOL

    }
}
