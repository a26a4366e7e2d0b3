using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System;

namespace FENMERIO.VelvoLix.Components;

public class CommonFooter : ComponentBase
{
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // The whole section is one raw markup frame. Blazor inserts it without encoding and treats
        // it as a single unchanging block when diffing, so edits must keep it valid HTML; nothing
        // here checks it.
        builder.AddMarkupContent(0, "<section class=\"cta-one\"><div class=\"auto-container\"><div class=\"d-flex justify-content-between align-items-center flex-wrap\"><div class=\"cta-logo\"><img src=\"/brand/gcme-white.png\" style=\"height: 150px; border-radius: 10px; padding: 20px;\" alt></div>\r\n            \r\n            <div class=\"cta-one_text\" style=\"color: white\">\r\n                Created with 💖🥰<br> by Digital Transformation Experience Team.\r\n\r\n                <a href=\"mailto:team-channel@contoso.example\" style=\"color:white; display: block; margin-top: 15px;\">\r\n                    Contact Us\r\n                    <svg style=\"height: 40px; position: relative; top: -3px; margin-left: 10px\" version=\"1.0\" xmlns=\"http://www.w3.org/2000/svg\" xmlns:xlink=\"http://www.w3.org/1999/xlink\" viewBox=\"0 0 24 24\" xml:space=\"preserve\" fill stroke><g id=\"SVGRepo_bgCarrier\" stroke-width=\"0\"></g><g id=\"SVGRepo_tracerCarrier\" stroke-linecap=\"round\" stroke-linejoin=\"round\"></g><g id=\"SVGRepo_iconCarrier\"><g id=\"Guides\"><g id=\"_x32_0_px_2_\"></g> <g id=\"_x32_0px\"></g> <g id=\"_x34_0px\"></g> <g id=\"_x34_4_px\"></g> <g id=\"_x34_8px\"><g id=\"_x31_6px\"></g> <g id=\"square_4px\"><g id=\"_x32_8_px\"><g id=\"square_4px_2_\"></g> <g id=\"square_4px_3_\"></g> <g id=\"square_4px_1_\"></g> <g id=\"_x32_4_px_2_\"></g> <g id=\"_x31_2_px\"></g></g></g></g> <g id=\"Icons\"></g> <g id=\"_x32_0_px\"></g> <g id=\"square_6px\"><g id=\"_x31_2_PX\"></g></g> <g id=\"_x33_6_px\"><g id=\"_x33_2_px\"><g id=\"_x32_8_px_1_\"><g id=\"square_6px_1_\"></g> <g id=\"_x32_0_px_1_\"><g id=\"_x31_2_PX_2_\"></g> <g id=\"_x34_8_px\"><g id=\"_x32_4_px\"></g> <g id=\"_x32_4_px_1_\"></g></g></g></g></g></g> <g id=\"_x32_0_px_3_\"></g> <g id=\"_x32_0_px_4_\"></g> <g id=\"New_Symbol_8\"><g id=\"_x32_4_px_3_\"></g></g></g> <g id=\"Artboard\"></g> <g id=\"Free_Icons\"><g><line style=\"fill:none;stroke:#ffffff;stroke-linecap:round;stroke-linejoin:round;stroke-miterlimit:10;\" x1=\"0.5\" y1=\"9.5\" x2=\"7.5\" y2=\"9.5\"></line> <line style=\"fill:none;stroke:#ffffff;stroke-linecap:round;stroke-linejoin:round;stroke-miterlimit:10;\" x1=\"3\" y1=\"12.5\" x2=\"7.5\" y2=\"12.5\"></line> <line style=\"fill:none;stroke:#ffffff;stroke-linecap:round;stroke-linejoin:round;stroke-miterlimit:10;\" x1=\"5.5\" y1=\"15.5\" x2=\"7.5\" y2=\"15.5\"></line> <rect x=\"9.5\" y=\"7.5\" style=\"fill:none;stroke:#ffffff;stroke-linecap:round;stroke-linejoin:round;stroke-miterlimit:10;\" width=\"14\" height=\"11\"></rect> <polyline style=\"fill:none;stroke:#ffffff;stroke-linecap:round;stroke-linejoin:round;stroke-miterlimit:10;\" points=\"9.5,7.5 16.5,13.5 23.5,7.5 \"></polyline></g></g></g></svg></a></div></div></div></section>\r\n\r\n\r\n");

        // Four nested elements open here and close in reverse order through the four CloseElement
        // calls at the end. Adding or removing a level needs a matching change there.
        builder.OpenElement(1, "footer");
        builder.AddAttribute(2, "class", "main-footer");
        builder.OpenElement(3, "div");
        builder.AddAttribute(4, "class", "footer-copyright");
        builder.OpenElement(5, "div");
        builder.AddAttribute(6, "class", "auto-container");
        builder.OpenElement(7, "div");
        builder.AddAttribute(8, "class", "copyright");
        // Passing this as markup lets the &copy; entity render as the symbol. Through AddContent
        // it would be encoded and shown literally.
        builder.AddMarkupContent(9, "\r\n                &copy; ");
        // AddContent writes the integer as encoded text. DateTime.Now reads the local clock of
        // whichever process renders the component, on every render. Year N therefore becomes N+1
        // on the first render after the new year starts, with no rebuild.
        builder.AddContent(10, DateTime.Now.Year);
        builder.AddMarkupContent(11, " Contoso Group, All rights reserved.\r\n            ");
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
        builder.CloseElement();
    }
}
