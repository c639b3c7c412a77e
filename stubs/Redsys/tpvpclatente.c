/*
 * Stand-in for the Redsys card terminal library dllTpvpcLatente.dll (the functions
 * 002_DraveLio/src/Redsys.cs imports), for Mono on Linux; App.config maps the name here.
 * A payment or refund is approved ("Autorizada") unless its amount ends in .99, which the
 * stand-in declines ("Denegada"). Each operation waits REDSYS_STANDIN_WAIT_MS (default 800)
 * for the "card"; fnDllParaTpvpcLatente during that wait cancels it.
 * Strings are ANSI (CharSet.Ansi); the answer goes into the caller's buffer of outLen bytes.
 * Build: gcc -O2 -shared -fPIC -o libtpvpclatente.so tpvpclatente.c
 */
#define _GNU_SOURCE
#include <stdio.h>
#include <stdlib.h>
#include <string.h>
#include <time.h>
#include <unistd.h>

static char g_comercio[32], g_terminal[8];
static int g_inited;
static volatile int g_stop;

/* last answers, for fnDllOperConsulta */
#define KEEP 16
static struct { char factura[32], tipo[16], xml[512]; } g_last[KEEP];
static int g_next;

int fnDllIniTpvpcLatente(const char *comercio, const char *terminal, const char *claveFirma,
                         const char *confPuerto, const char *version)
{
    (void)confPuerto; (void)version;
    if (!comercio || !*comercio || !terminal || !*terminal || !claveFirma || !*claveFirma) return -1;
    snprintf(g_comercio, sizeof g_comercio, "%s", comercio);
    snprintf(g_terminal, sizeof g_terminal, "%s", terminal);
    g_inited = 1;
    g_stop = 0;
    return 0;
}

int fnDllParaTpvpcLatente(void)
{
    g_stop = 1;
    return 0;
}

/* waits for the card; 0 when presented, -1 when stopped */
static int wait_card(void)
{
    const char *w = getenv("REDSYS_STANDIN_WAIT_MS");
    int ms = w ? atoi(w) : 800;
    g_stop = 0;
    for (int t = 0; t < ms; t += 50) {
        if (g_stop) return -1;
        usleep(50000);
    }
    return g_stop ? -1 : 0;
}

static int answer(const char *pedido, const char *importe, const char *factura, const char *tipo,
                  char *out, int outLen)
{
    if (!g_inited) return -3;
    if (!importe || !*importe) return -4;
    if (wait_card() != 0) {
        g_inited = 0;
        if (out && outLen > 0) snprintf(out, outLen, "<resultado>Cancelada</resultado>");
        return -1;
    }
    size_t n = strlen(importe);
    int declined = n >= 3 && strcmp(importe + n - 3, ".99") == 0;

    char fecha[32];
    time_t now = time(NULL);
    strftime(fecha, sizeof fecha, "%Y-%m-%d %H:%M:%S", localtime(&now));

    char xml[512];
    snprintf(xml, sizeof xml,
             "<respuesta><comercio>%s</comercio><terminal>%s</terminal><tipo>%s</tipo>"
             "<pedido>%s</pedido><importe>%s</importe><fechaOp>%s</fechaOp>"
             "<tarjeta>454881******0004</tarjeta><resultado>%s</resultado></respuesta>",
             g_comercio, g_terminal, tipo ? tipo : "", pedido, importe, fecha,
             declined ? "Denegada" : "Autorizada");

    int k = g_next++ % KEEP;
    snprintf(g_last[k].factura, sizeof g_last[k].factura, "%s", factura ? factura : "");
    snprintf(g_last[k].tipo, sizeof g_last[k].tipo, "%s", tipo ? tipo : "");
    snprintf(g_last[k].xml, sizeof g_last[k].xml, "%s", xml);

    if (!out || outLen <= 0) return -5;
    snprintf(out, outLen, "%s", xml);
    return 0;
}

int fnDllOperPinPad(const char *importe, const char *factura, const char *tipoOperacion,
                    char *outXml, int outLen)
{
    /* the order number: the invoice number, or the time when there is none */
    char pedido[32];
    if (factura && *factura) snprintf(pedido, sizeof pedido, "%.12s", factura);
    else snprintf(pedido, sizeof pedido, "%ld", (long)time(NULL));
    return answer(pedido, importe, factura, tipoOperacion, outXml, outLen);
}

int fnDllOperComContable(const char *cNumPedido, const char *cRTSOriginal, const char *cImporte,
                         const char *cFactura, const char *cTipoOper, char *cXMLResp, int iTamMaxResp)
{
    (void)cRTSOriginal;
    if (!cNumPedido || !*cNumPedido) return -4;
    return answer(cNumPedido, cImporte, cFactura, cTipoOper, cXMLResp, iTamMaxResp);
}

int fnDllOperConsulta(const char *factura, const char *fecha, const char *tipoOperacion,
                      char *outXml, int outLen)
{
    (void)fecha;
    if (!g_inited) return -3;
    for (int i = 1; i <= KEEP; i++) {
        int k = (g_next - i + KEEP * 2) % KEEP;
        if (g_last[k].xml[0] && strcmp(g_last[k].factura, factura ? factura : "") == 0
            && strcmp(g_last[k].tipo, tipoOperacion ? tipoOperacion : "") == 0) {
            if (outXml && outLen > 0) snprintf(outXml, outLen, "%s", g_last[k].xml);
            return 0;
        }
    }
    return -6; /* no such operation */
}
