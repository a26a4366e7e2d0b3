/*
 * Exception that carries an ErrorDetail and takes its Message; a null detail throws on
 * construction.
 */
using System;

namespace FENMERIO.TorsaTec.OpenAI.Types
{
    public class ExceptionWithErrorDetail : Exception
    {
        public ErrorDetail ErrorDetail { get; set; }
        public ExceptionWithErrorDetail(ErrorDetail detail) : base(detail.Message)
        {
            this.ErrorDetail = detail;
        }
    }
}
