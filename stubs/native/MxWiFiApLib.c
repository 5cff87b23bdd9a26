/* Stand-in for the maker's MxWiFiApLib.dll: the Wi-Fi Direct legacy access point that WiFiApUCO
 * runs in-process. Starting and stopping it is recorded in the state folder's file "wifiap"
 * (ssid=, pass=, Status=Started|Stopped; see stubs/README.md); while it is started the Wi-Fi
 * Direct virtual adapter of `devices` reports Up. */
#include <stdio.h>
#include <stdlib.h>
#include "common.h"

typedef struct { char ssid[256], pass[256]; } WiFiAp;

void *CreateWiFiApClass(void)
{
    return calloc(1, sizeof(WiFiAp));
}

void CallSetConnectionConfig(WiFiAp *ap, const char *ssid, const char *pass)
{
    snprintf(ap->ssid, sizeof ap->ssid, "%s", ssid ? ssid : "");
    snprintf(ap->pass, sizeof ap->pass, "%s", pass ? pass : "");
}

void CallStartWiFiAp(WiFiAp *ap)
{
    stub_set("wifiap", "ssid", ap->ssid);
    stub_set("wifiap", "pass", ap->pass);
    stub_set("wifiap", "Status", "Started");
}

void CallStopWiFiAp(WiFiAp *ap)
{
    stub_set("wifiap", "Status", "Stopped");
}

void DestroyWiFiApClass(WiFiAp *ap)
{
    free(ap);
}
