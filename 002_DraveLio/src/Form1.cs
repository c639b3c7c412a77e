/*
 * Declares two plain data holders: VerifactuResult, with public fields for an outcome, its
 * identifiers, QR text and error, and VerifactuFullResult, which pairs one with the sent JSON and
 * the raw response.
 */
using System.Drawing.Printing;
using System.Management;
using System.Net.Http;
using System.Net.Mail;
using System.Runtime;
using System.Security.Cryptography;
using System.Windows.Forms;
using DraveLio;
using MySql.Data.MySqlClient;
using QRCoder;

namespace DraveLio
{
    public class VerifactuResult
    {
        public bool Success;
        public string Tipo;
        public string Estado;
        public string Serie;
        /// <summary>
        /// Nullable, so a result can carry no number at all.
        /// </summary>
        public int? Numero;
        public string QR;
        public string RawResponse;
        public string ErrorMessage;
    }

    public class VerifactuFullResult
    {
        public VerifactuResult VerifactuResult { get; set; }
        public string SentJson { get; set; }
        public string RawResponse { get; set; }
    }
}
