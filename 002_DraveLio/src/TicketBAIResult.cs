/*
 * Plain data holders for a TicketBAI reply. TicketBAIResult holds the success flag, ticket fields
 * and error text, and its nullable Numero, Total and TotalFinal let a value be absent.
 * TicketBAIFullResult adds the sent JSON and the raw reply.
 */
namespace DraveLio
{
    public class TicketBAIResult
    {
        public bool Success;
        public string Tipo;
        public string Estado;
        public string Serie;
        public int? Numero;
        public string QR;
        public string TBAI;
        public string Fecha;
        public string Hora;
        public decimal? Total;
        public decimal? TotalFinal;
        public string RawResponse;
        public string ErrorMessage;
    }

    public class TicketBAIFullResult
    {
        public TicketBAIResult TicketBAIResult { get; set; }
        public string SentJson { get; set; }
        public string RawResponse { get; set; }
    }
}
