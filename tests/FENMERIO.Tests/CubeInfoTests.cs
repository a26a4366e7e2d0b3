/*
 * Checks both ways CubeInfo.GenerateLinkAndTitle turns a knowledge source into a link and a title:
 * a DocuMining cube links into its blob container, any other cube fills its LinkTemplate.
 */
using FENMERIO.TorsaTec.Cube;
using FENMERIO.TorsaTec.Documining;
using FENMERIO.TorsaTec.OpenAI.Types;
using Xunit;

namespace FENMERIO.Tests;

public class CubeInfoTests
{
    [Fact]
    public void DocuminingLinkPointsAtThePdfPageInTheContainer()
    {
        var cube = new CubeInfo
        {
            IsDocumining = true,
            DocuminingContainer = new DocuMiningDeploymentContainer { ContainerUrl = "http://127.0.0.1:10000/devstoreaccount1/documining", SASToken = "?sv=1&sig=x" },
        };
        // The source id is a DocuMining reference to page 3 of the document's PDF.
        var knowledge = new KnowledgeSource { SourceId = DocuMiningDeploymentContainer.EncodeDocuminingReference("hr", "Leave Policy.docx", 3) };

        var (link, title) = cube.GenerateLinkAndTitle(knowledge);

        // The .docx name becomes .pdf, the space is escaped as %20, the SAS token follows the path
        // and #page=3 comes last.
        Assert.Equal("http://127.0.0.1:10000/devstoreaccount1/documining/hr/files/Leave%20Policy.pdf?sv=1&sig=x#page=3", link);
        Assert.Equal("Leave Policy.pdf", title);
    }

    [Fact]
    public void DefaultLinkFillsTemplateAndTakesTitleAfterPipeElseReference()
    {
        var cube = new CubeInfo { LinkTemplate = "https://kb.example/doc/{documentReference}" };

        // The text after the pipe is the title and the text before it fills {documentReference};
        // with no pipe, the reference is also the title.
        Assert.Equal(("https://kb.example/doc/KB-7", "Travel rules"), cube.GenerateLinkAndTitle(new KnowledgeSource { SourceId = "KB-7|Travel rules" }));
        Assert.Equal(("https://kb.example/doc/KB-8", "KB-8"), cube.GenerateLinkAndTitle(new KnowledgeSource { SourceId = "KB-8" }));
    }
}
