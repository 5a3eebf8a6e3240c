/*
 * Links the Bign_AvCSP key, the HBelt_AvCSP digest and the formatter and deformatter types by
 * assembly-qualified name, so SignatureDescription's factory methods create this set.
 */
using System.Security.Cryptography;

namespace Customs.BravaRia.Avest
{
    public sealed class Bign_AvCSP_SignatureDescription : SignatureDescription
    {
        public Bign_AvCSP_SignatureDescription()
        {
            FormatterAlgorithm = typeof(Bign_AvCSP_SignatureFormatter).AssemblyQualifiedName;
            DeformatterAlgorithm = typeof(Bign_AvCSP_SignatureDeformatter).AssemblyQualifiedName;
            DigestAlgorithm = typeof(HBelt_AvCSP).AssemblyQualifiedName;
            KeyAlgorithm = typeof(Bign_AvCSP).AssemblyQualifiedName;
        }
    }
}
