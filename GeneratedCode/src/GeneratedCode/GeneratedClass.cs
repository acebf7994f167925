/*
 * Converts Dynamics metadata values into display text: required levels and booleans become
 * "Yes"/"No"-style strings, and labels yield their first localized text. The
 * BooleanManagedProperty overload unwraps Value and passes it to the bool overload, so both forms
 * share one wording.
 */
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk;
using PriroLix.Extensions;


namespace GeneratedCode
{
    public partial class GeneratedClass
    {
        private string GetStringFromRequiredLevel(Microsoft.Xrm.Sdk.Metadata.AttributeRequiredLevel attributeRequiredLevel)
        {
            // ApplicationRequired and SystemRequired both read "Yes"; any value not listed falls
            // to "No", the same as None.
            switch (attributeRequiredLevel)
            {
                case Microsoft.Xrm.Sdk.Metadata.AttributeRequiredLevel.ApplicationRequired:
                    return "Yes";
                case Microsoft.Xrm.Sdk.Metadata.AttributeRequiredLevel.None:
                    return "No";
                case Microsoft.Xrm.Sdk.Metadata.AttributeRequiredLevel.Recommended:
                    return "Recommended";
                case Microsoft.Xrm.Sdk.Metadata.AttributeRequiredLevel.SystemRequired:
                    return "Yes";
                default:
                    return "No";

            }
        }

        private string GetStringFromBoolean(BooleanManagedProperty booleanManagedProperty)
        {
            // Reads Value first, so a null property throws here rather than giving "No".
            return GetStringFromBoolean(booleanManagedProperty.Value);
        }

        private string GetStringFromBoolean(bool value)
        {
            return value ? "Yes" : "No";
        }

        private string GetStringFromLabel(Microsoft.Xrm.Sdk.Label label)
        {
            // Takes the first entry of LocalizedLabels; an empty collection gives empty text.
            return label.LocalizedLabels.Count > 0 ? label.LocalizedLabels[0].Label : string.Empty;
        }
    }
}
