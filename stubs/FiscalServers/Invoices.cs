// Stand-in for the Verifactu web API and the TicketBAI API (not the real services): checks each request's required fields,
// numbers the invoice in its series and answers with the fields VerifactuService and TicketBAIService read.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using static FiscalServers.Api;

namespace FiscalServers;

public static class Invoices
{
    static string Year => DateTime.Now.Year.ToString();
    static string Today => DateTime.Now.ToString("dd-MM-yyyy");

    static JsonNode Parse(string body) { try { return JsonNode.Parse(body); } catch { return null; } }

    /// <summary>POST /v2/: operacion alta_factura (F1/F2) or anula_factura, the issuer identified by emisor nif + codigo.</summary>
    public static IResult Verifactu(string body, string auth)
    {
        var j = Parse(body);
        if (j == null) return Error(400, "JSON no válido");
        string miss = Missing(j, "emisor.nif", "emisor.codigo", "operacion");
        if (miss != null) return Error(400, "Falta el campo obligatorio: " + miss);
        string nif = S(j, "emisor.nif"), op = S(j, "operacion");
        if (auth != "" && auth != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(nif + ":" + S(j, "emisor.codigo"))))
            return Error(401, "Credenciales no válidas");
        lock (State)
        {
            if (op == "anula_factura")
            {
                miss = Missing(j, "factura.serie", "factura.numero", "factura.fecha");
                if (miss != null) return Error(400, "Falta el campo obligatorio: " + miss);
                return Cancel("verifactu|" + nif + "|" + S(j, "factura.serie") + "|" + S(j, "factura.numero"), j, null);
            }
            if (op != "alta_factura") return Error(400, "operacion no válida: " + op);
            string tipo = S(j, "tipo") ?? S(j, "factura.tipo");
            if (tipo != "F1" && tipo != "F2") return Error(400, "Falta el campo obligatorio: tipo (F1 o F2)");
            if (tipo == "F1" && (S(j, "destinatario.nombre") == null || (S(j, "destinatario.nif") ?? S(j, "destinatario.documento")) == null))
                return Error(400, "Falta el campo obligatorio: destinatario (nombre y nif o documento)");
            if (j["desglose"] is not JsonArray lines || lines.Count == 0) return Error(400, "Falta el campo obligatorio: desglose");
            decimal importe = 0;
            foreach (var l in lines)
            {
                miss = Missing(l, "base", "tipo_iva", "cuota_iva");
                if (miss != null) return Error(400, "Falta el campo obligatorio: desglose." + miss);
                importe += D(l, "base").Value + D(l, "cuota_iva").Value + (D(l, "cuota_re") ?? 0);
            }
            string serie = (tipo == "F1" ? "F" : "S") + Year;
            int numero = Next("verifactu|" + nif + "|" + serie);
            State.Invoices["verifactu|" + nif + "|" + serie + "|" + numero] = "Correcto|" + Today;
            State.Save();
            string qr = "https://www2.agenciatributaria.gob.es/wlpl/TIKE-CONT/ValidarQR?nif=" + Uri.EscapeDataString(nif)
                + "&numserie=" + Uri.EscapeDataString(serie + "-" + numero) + "&fecha=" + Today + "&importe=" + importe.ToString("0.00", Inv);
            return Json(200, new { tipo, estado = "Correcto", serie, numero, fecha = Today, importe, qr });
        }
    }

    /// <summary>POST /factura/alta: titular nif + codigo, factura tipo Simplificada/Completa, detalles (con IVA or exentas).</summary>
    public static IResult TicketBaiAlta(string body)
    {
        var j = Parse(body);
        if (j == null) return Error(400, "JSON no válido");
        string miss = Missing(j, "titular.nif", "titular.codigo", "factura.tipo");
        if (miss != null) return Error(400, "Falta el campo obligatorio: " + miss);
        string nif = S(j, "titular.nif"), tipo = S(j, "factura.tipo");
        if (tipo != "Simplificada" && tipo != "Completa") return Error(400, "factura.tipo no válido: " + tipo);
        if (tipo == "Completa")
        {
            miss = Missing(j, "destinatario.nombre", "destinatario.domicilio", "destinatario.codigo_postal");
            if (miss == null && (S(j, "destinatario.nif") ?? S(j, "destinatario.documento_extranjero")) == null) miss = "destinatario.nif";
            if (miss != null) return Error(400, "Falta el campo obligatorio: " + miss);
        }
        if (j["detalles"] is not JsonArray lines || lines.Count == 0) return Error(400, "Falta el campo obligatorio: detalles");
        bool conIva = S(j, "factura.detalles_con_iva") == "1", re = S(j, "destinatario.re") == "1";
        decimal total = 0, recargo = 0;
        foreach (var l in lines)
        {
            miss = Missing(l, "nombre", "precio_unidad", "cantidad", conIva ? "iva" : "exenta");
            if (miss != null) return Error(400, "Falta el campo obligatorio: detalles." + miss);
            decimal gross = Math.Round(D(l, "precio_unidad").Value * D(l, "cantidad").Value, 2, MidpointRounding.AwayFromZero);
            total += gross;
            // Recargo de equivalencia on the line's base, at the rate that goes with its IVA rate.
            decimal iva = conIva ? D(l, "iva") ?? 0 : 0;
            if (re) recargo += Math.Round(gross / (1 + iva / 100) * (iva == 21 ? 5.2m : iva == 10 ? 1.4m : iva == 4 ? 0.5m : 0) / 100, 2, MidpointRounding.AwayFromZero);
        }
        lock (State)
        {
            string serie = (tipo == "Completa" ? "F" : "S") + Year;
            int numero = Next("tbai|" + nif + "|" + serie);
            string fecha = Today, hora = DateTime.Now.ToString("HH:mm:ss");
            // TBAI identifier: TBAI-nif-ddMMyy-13 characters of the signature-CRC-8 (here the signature is a hash of the request).
            string id = "TBAI-" + nif + "-" + DateTime.Now.ToString("ddMMyy") + "-"
                + Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(body + serie + numero)))[..13] + "-";
            id += Crc8(id);
            string qr = "https://batuz.eus/QRTBAI/?id=" + Uri.EscapeDataString(id) + "&s=" + serie + "&nf=" + numero + "&i=" + total.ToString("0.00", Inv);
            qr += "&cr=" + Crc8(qr);
            State.Invoices["tbai|" + nif + "|" + serie + "|" + numero] = "Grabada|" + fecha;
            State.Save();
            return Json(201, new { estado = "Grabada", tipo, serie, numero, fecha, hora, tbai = id, qr, total, total_final = total + recargo });
        }
    }

    /// <summary>POST /factura/anulacion: titular nif + codigo and the invoice's serie, numero and fecha as the alta answered them.</summary>
    public static IResult TicketBaiAnulacion(string body)
    {
        var j = Parse(body);
        if (j == null) return Error(400, "JSON no válido");
        string miss = Missing(j, "titular.nif", "titular.codigo", "factura.serie", "factura.numero", "factura.fecha");
        if (miss != null) return Error(400, "Falta el campo obligatorio: " + miss);
        lock (State) return Cancel("tbai|" + S(j, "titular.nif") + "|" + S(j, "factura.serie") + "|" + S(j, "factura.numero"), j, S(j, "factura.fecha"));
    }

    static IResult Cancel(string key, JsonNode j, string fecha)
    {
        if (!State.Invoices.TryGetValue(key, out string st)) return Error(404, "Factura no encontrada");
        if (st.StartsWith("Anulada")) return Error(409, "La factura ya está anulada");
        if (fecha != null && fecha != st.Split('|')[1]) return Error(400, "La fecha no coincide con la de la factura: " + st.Split('|')[1]);
        State.Invoices[key] = "Anulada|" + st.Split('|')[1];
        State.Save();
        return Json(200, new { estado = "Anulada", serie = S(j, "factura.serie"), numero = int.Parse(S(j, "factura.numero")), fecha = S(j, "factura.fecha") });
    }

    /// <summary>CRC-8 (polynomial 0x07), written as three digits, as TicketBAI identifiers and QR links end.</summary>
    static string Crc8(string s)
    {
        int crc = 0;
        foreach (byte b in Encoding.UTF8.GetBytes(s))
        {
            crc ^= b;
            for (int i = 0; i < 8; i++) crc = (crc & 0x80) != 0 ? ((crc << 1) ^ 0x07) & 0xFF : (crc << 1) & 0xFF;
        }
        return crc.ToString("000");
    }
}
