/*
 * Declares whether registration is required for an assembly, with installation and registration
 * template strings that default to built-in constants.
 */
using System;

namespace BelleFen.Application.Attributes
{
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = false)]
    public class RegistrationAttribute : Attribute
    {
        /// <summary>
        /// Compile-time constants, so they can serve as the default values of the optional
        /// constructor parameters below.
        /// </summary>
        private const String c_templateInstallation = "xaxaxxpa-ppxaasxg-gashasxa-sasapsah-phgapaaa-hpsagsxp";
        private const String c_templateRegistration = "aahspaxx-xpsaggsg-hapxsasp-axxaagaa-hpxaapss-apaaxpsh";

        public RegistrationAttribute(Boolean required,
            String templateInstallation = RegistrationAttribute.c_templateInstallation,
            String templateRegistration = RegistrationAttribute.c_templateRegistration)
        {
            Required = required;
            // Passing null explicitly stores null; only an omitted argument takes the default.
            TemplateInstallation = templateInstallation;
            TemplateRegistration = templateRegistration;
        }

        public Boolean Required { get; private set; }

        public String TemplateInstallation { get; private set; }

        public String TemplateRegistration { get; private set; }
    }
}
