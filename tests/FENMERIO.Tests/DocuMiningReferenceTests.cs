/*
 * Round-trips a DocuMining reference: encoding swaps the .docx extension for .pdf under a fixed
 * prefix, and extracting gives back scope, PDF name and page.
 */
using FENMERIO.TorsaTec.Documining;
using Xunit;

namespace FENMERIO.Tests;

public class DocuMiningReferenceTests
{
    [Fact]
    public void EncodedReferenceExtractsToScopePdfNameAndPage()
    {
        string reference = DocuMiningDeploymentContainer.EncodeDocuminingReference("hr", "Leave Policy.docx", 12);

        Assert.Equal("torsatec-documining/hr/files/Leave Policy.pdf/12", reference);
        Assert.Equal(("hr", "Leave Policy.pdf", 12), DocuMiningDeploymentContainer.ExtractDocuminingReference(reference));
    }
}
