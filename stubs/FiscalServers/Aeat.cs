// Stand-in for the tax agency's Verifactu SOAP service (not the real service): reads RegFactuSistemaFacturacion, checks each
// RegistroAlta's issuer, XML signature (with the certificate it carries) and fingerprint (Huella), and answers each record's state.
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Security;
using System.Text;
using System.Xml;
using static FiscalServers.Api;

namespace FiscalServers;

public static class Aeat
{
    const string Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    const string Base = "https://www2.agenciatributaria.gob.es/static_files/common/internet/dep/aplicaciones/es/aeat/tike/cont/ws/";
    const string Sum = Base + "SuministroLR.xsd", Sum1 = Base + "SuministroInformacion.xsd", Resp = Base + "RespuestaSuministro.xsd";

    public static IResult Suministro(string body)
    {
        var doc = new XmlDocument { PreserveWhitespace = true };
        try { doc.LoadXml(body); } catch (Exception ex) { return Fault("XML mal formado: " + ex.Message); }
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("sum", Sum);
        ns.AddNamespace("sum1", Sum1);
        string obligado = doc.SelectSingleNode("//sum:Cabecera/sum1:ObligadoEmision/sum1:NIF", ns)?.InnerText.Trim();
        // Only RegistroAlta is read. RegistroAnulacion records, which the AEAT service also takes,
        // get no check and no answer line, and a batch with only those gets a fault.
        var regs = doc.SelectNodes("//sum:RegistroFactura/sum1:RegistroAlta", ns);
        if (string.IsNullOrEmpty(obligado)) return Fault("Falta Cabecera/ObligadoEmision/NIF");
        if (regs.Count == 0) return Fault("Falta RegistroFactura/RegistroAlta");

        var lines = new StringBuilder();
        int ok = 0;
        lock (State)
        {
            foreach (XmlElement r in regs)
            {
                string T(string path) => r.SelectSingleNode(path, ns)?.InnerText.Trim() ?? "";
                string nif = T("sum1:IDFactura/sum1:IDEmisorFactura"), num = T("sum1:IDFactura/sum1:NumSerieFactura");
                string fecha = T("sum1:IDFactura/sum1:FechaExpedicionFactura");
                string huella = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                    "IDEmisorFactura=" + nif + "&NumSerieFactura=" + num + "&FechaExpedicionFactura=" + fecha
                    + "&TipoFactura=" + T("sum1:TipoFactura") + "&CuotaTotal=" + T("sum1:CuotaTotal") + "&ImporteTotal=" + T("sum1:ImporteTotal")
                    + "&Huella=" + T("sum1:Encadenamiento/sum1:RegistroAnterior/sum1:Huella")
                    + "&FechaHoraHusoGenRegistro=" + T("sum1:FechaHoraHusoGenRegistro"))));
                string error =
                    nif == "" || num == "" || fecha == "" ? "1100|Falta IDFactura (IDEmisorFactura, NumSerieFactura, FechaExpedicionFactura)"
                    : nif != obligado ? "1100|El emisor de la factura no coincide con el obligado a la emisión: " + obligado
                    : SignatureError(r) is string sig ? "1100|Firma no válida: " + sig
                    : huella != T("sum1:Huella") ? "2000|El cálculo de la huella suministrada es incorrecta"
                    : State.Invoices.ContainsKey("aeat|" + nif + "|" + num) ? "3000|Registro de facturación duplicado"
                    : null;
                if (error == null)
                {
                    ok++;
                    State.Invoices["aeat|" + nif + "|" + num] = "Correcto|" + fecha;
                }
                lines.Append("<tikR:RespuestaLinea><tikR:IDFactura><tik:IDEmisorFactura>").Append(E(nif))
                    .Append("</tik:IDEmisorFactura><tik:NumSerieFactura>").Append(E(num))
                    .Append("</tik:NumSerieFactura><tik:FechaExpedicionFactura>").Append(E(fecha))
                    .Append("</tik:FechaExpedicionFactura></tikR:IDFactura><tikR:Operacion><tik:TipoOperacion>Alta</tik:TipoOperacion></tikR:Operacion>")
                    .Append("<tikR:EstadoRegistro>").Append(error == null ? "Correcto" : "Incorrecto").Append("</tikR:EstadoRegistro>");
                if (error != null)
                    lines.Append("<tikR:CodigoErrorRegistro>").Append(error.Split('|')[0]).Append("</tikR:CodigoErrorRegistro><tikR:DescripcionErrorRegistro>")
                        .Append(E(error.Split('|')[1])).Append("</tikR:DescripcionErrorRegistro>");
                lines.Append("</tikR:RespuestaLinea>");
            }
            State.Save();
        }
        string estadoEnvio = ok == regs.Count ? "Correcto" : ok > 0 ? "ParcialmenteCorrecto" : "Incorrecto";
        string csv = ok > 0 ? "<tikR:CSV>A-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body)))[..16] + "</tikR:CSV>" : "";
        return Results.Text("<?xml version=\"1.0\" encoding=\"UTF-8\"?><env:Envelope xmlns:env=\"" + Soap + "\"><env:Body>"
            + "<tikR:RespuestaRegFactuSistemaFacturacion xmlns:tikR=\"" + Resp + "\" xmlns:tik=\"" + Sum1 + "\">" + csv
            + "<tikR:DatosPresentacion><tik:NIFPresentador>" + E(obligado) + "</tik:NIFPresentador><tik:TimestampPresentacion>"
            + DateTimeOffset.Now.ToString("yyyy-MM-ddTHH:mm:sszzz") + "</tik:TimestampPresentacion></tikR:DatosPresentacion>"
            + "<tikR:TiempoEsperaEnvio>60</tikR:TiempoEsperaEnvio><tikR:EstadoEnvio>" + estadoEnvio + "</tikR:EstadoEnvio>"
            + lines + "</tikR:RespuestaRegFactuSistemaFacturacion></env:Body></env:Envelope>", "text/xml; charset=utf-8");
    }

    /// <summary>Checks the record's enveloped XML signature with the X.509 certificate in its KeyInfo; null when it holds.</summary>
    static string SignatureError(XmlElement registro)
    {
        try
        {
            var d = new XmlDocument { PreserveWhitespace = true };
            d.LoadXml(registro.OuterXml);
            if (d.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl)[0] is not XmlElement sig) return "falta ds:Signature";
            var sx = new SignedXml(d);
            sx.LoadXml(sig);
            var cert = sx.KeyInfo.OfType<KeyInfoX509Data>().SelectMany(x => x.Certificates.Cast<X509Certificate2>()).FirstOrDefault();
            if (cert == null) return "falta el certificado X509 en KeyInfo";
            return sx.CheckSignature(cert, true) ? null : "la firma no corresponde al registro";
        }
        catch (Exception ex) { return ex.Message; }
    }

    static string E(string s) => SecurityElement.Escape(s ?? "");

    static IResult Fault(string msg) => Results.Text("<?xml version=\"1.0\" encoding=\"UTF-8\"?><env:Envelope xmlns:env=\"" + Soap
        + "\"><env:Body><env:Fault><faultcode>env:Client</faultcode><faultstring>" + E(msg) + "</faultstring></env:Fault></env:Body></env:Envelope>",
        "text/xml; charset=utf-8", null, 500);
}
