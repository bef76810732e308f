/*
 * Supplies the UI texts in Brazilian Portuguese or English from a single flag. The two shared
 * instances are created once, and For picks one from a language code. Each member then branches on
 * that flag, so the instances hold no other state. Label maps the ids in LabelIds to captions, and
 * the other members format status values such as versions, device counts, key actions, percentages
 * and temperatures.
 */
using System;
using System.Globalization;

namespace EvvoNia.HomeManager.Core
{
    /// <summary>UI strings, Brazilian Portuguese by default and English when the language is English.</summary>
    public sealed class Strings
    {
        /// <summary>
        /// The constructor is private, so these two are the only instances.
        /// </summary>
        public static readonly Strings Portuguese = new Strings(true);
        public static readonly Strings English = new Strings(false);

        /// <summary>
        /// 27 ids, and Label has a case for each of them.
        /// </summary>
        public static readonly string[] LabelIds =
        {
            "lblPlatformTitle", "lblStatus", "lblConnection", "lblReconnect", "lblDevices",
            "lblRefreshList", "lblScene", "lblRun", "lblLicense", "lblCheckLicense", "lblRefreshStatus",
            "lblQuery", "lblLevel", "lblPower", "lblColor", "lblPosition", "lblOpen", "lblStop",
            "lblClose", "lblTrigger", "lblMode", "lblRoomTemperature", "lblLock", "lblUnlock",
            "lblLocked", "lblBattery", "lblInputs"
        };

        private readonly bool _pt;

        private Strings(bool portuguese)
        {
            _pt = portuguese;
        }

        public bool IsPortuguese => _pt;

        /// <summary>
        /// Any code starting with "en", in any case (for example "en-US"), selects English;
        /// "pt-BR", an empty string and null all fall back to Portuguese.
        /// </summary>
        public static Strings For(string language)
        {
            return language != null && language.StartsWith("en", StringComparison.OrdinalIgnoreCase) ? English : Portuguese;
        }

        /// <summary>
        /// An id without a case is returned unchanged, so a missing caption shows up as its id.
        /// </summary>
        public string Label(string id)
        {
            switch (id)
            {
                case "lblPlatformTitle": return "Home Manager Smart Center";
                case "lblStatus": return "Status";
                case "lblConnection": return _pt ? "Conexão" : "Connection";
                case "lblReconnect": return _pt ? "Reconectar" : "Reconnect";
                case "lblDevices": return _pt ? "Dispositivos" : "Devices";
                case "lblRefreshList": return _pt ? "Atualizar lista" : "Refresh list";
                case "lblScene": return _pt ? "Cenário" : "Scene";
                case "lblRun": return _pt ? "Acionar" : "Run";
                case "lblLicense": return _pt ? "Licença" : "License";
                case "lblCheckLicense": return _pt ? "Verificar" : "Check";
                case "lblRefreshStatus": return _pt ? "Status dos dispositivos" : "Device status";
                case "lblQuery": return _pt ? "Consultar" : "Query";
                case "lblLevel": return _pt ? "Nível" : "Level";
                case "lblPower": return _pt ? "Ligado" : "Power";
                case "lblColor": return _pt ? "Cor" : "Color";
                case "lblPosition": return _pt ? "Abertura" : "Position";
                case "lblOpen": return _pt ? "Abrir" : "Open";
                case "lblStop": return _pt ? "Parar" : "Stop";
                case "lblClose": return _pt ? "Fechar" : "Close";
                case "lblTrigger": return _pt ? "Acionar" : "Trigger";
                case "lblMode": return _pt ? "Modo" : "Mode";
                case "lblRoomTemperature": return _pt ? "Temperatura" : "Temperature";
                case "lblLock": return _pt ? "Trancar" : "Lock";
                case "lblUnlock": return _pt ? "Abrir" : "Unlock";
                case "lblLocked": return _pt ? "Trancada" : "Locked";
                case "lblBattery": return _pt ? "Bateria" : "Battery";
                case "lblInputs": return _pt ? "Entradas" : "Inputs";
                default: return id;
            }
        }

        public string NotConfigured => _pt ? "Informe o IP da Smart Center" : "Enter the Smart Center IP address";
        public string Connecting => _pt ? "Conectando..." : "Connecting...";
        public string Connected => _pt ? "Conectado" : "Connected";
        public string Disconnected => _pt ? "Desconectado" : "Disconnected";
        public string CommandsBlocked => _pt ? "comandos bloqueados (licença)" : "commands blocked (license)";
        public string RetryIn(int seconds) => _pt ? "Sem conexão, nova tentativa em " + seconds + " s" : "Offline, retrying in " + seconds + " s";
        public string Discovering => _pt ? "Lendo a lista de dispositivos..." : "Reading the device list...";

        /// <summary>
        /// With no version, the result is empty; an outdated version gets the warning appended, for
        /// example "Smart Center HM 72 - Incompatible software version...".
        /// </summary>
        public string Version(int? version, bool outdated)
        {
            if (version == null)
                return string.Empty;
            string text = "Smart Center HM " + version.Value.ToString(CultureInfo.InvariantCulture);
            if (outdated)
                text += _pt ? " - Versão de SW incompatível. Atualize a Smart Center." : " - Incompatible software version. Update the Smart Center.";
            return text;
        }

        /// <summary>
        /// "No devices" appears only when both counts are zero; 0 supported and 2 unsupported gives
        /// "0 devices (2 not supported)".
        /// </summary>
        public string DevicesSummary(int devices, int unsupported)
        {
            if (devices == 0 && unsupported == 0)
                return _pt ? "Nenhum dispositivo" : "No devices";
            string text = _pt ? (devices == 1 ? "1 dispositivo" : devices + " dispositivos") :
                                 (devices == 1 ? "1 device" : devices + " devices");
            if (unsupported > 0)
                text += _pt ? " (" + unsupported + " sem suporte)" : " (" + unsupported + " not supported)";
            return text;
        }

        /// <summary>
        /// Inside this class the name KeyAction refers to this method, which is why the case labels
        /// below spell out the enum's full name.
        /// </summary>
        public string KeyAction(KeyAction action, int clicks)
        {
            switch (action)
            {
                case EvvoNia.HomeManager.Core.KeyAction.Press:
                    return _pt ? "Pressionado" : "Pressed";
                case EvvoNia.HomeManager.Core.KeyAction.Hold:
                    return _pt ? "Segurado" : "Held";
                case EvvoNia.HomeManager.Core.KeyAction.Click:
                    // One click or fewer is shown as a single "Click", and 3 becomes "3 clicks".
                    return clicks <= 1 ? (_pt ? "Clique" : "Click") : clicks + (_pt ? " cliques" : " clicks");
                default:
                    return _pt ? "Liberado" : "Released";
            }
        }

        public string On => _pt ? "Ligado" : "On";
        public string Off => _pt ? "Desligado" : "Off";
        public string Offline => _pt ? "Dispositivo off-line" : "Device offline";
        /// <summary>
        /// Math.Round rounds halves to even by default, so 42.5 gives "42%" and 43.5 gives "44%".
        /// </summary>
        public string Percent(double value) => Math.Round(value).ToString(CultureInfo.InvariantCulture) + "%";
        public string ShadeOpen => _pt ? "Aberta" : "Open";
        public string ShadeClosed => _pt ? "Fechada" : "Closed";
        public string ShadeOpenPercent(double value) => (_pt ? "Aberta " : "Open ") + Percent(value);

        // Air conditioner.
        public string Active => _pt ? "Ativo" : "Active";
        public string Inactive => _pt ? "Inativo" : "Inactive";
        public string Triggered => _pt ? "Acionado" : "Triggered";
        public string ModeName(HvacMode mode)
        {
            switch (mode)
            {
                case HvacMode.Cool: return _pt ? "Refrigerar" : "Cool";
                case HvacMode.Heat: return _pt ? "Aquecer" : "Heat";
                default: return _pt ? "Desligado" : "Off";
            }
        }
        /// <summary>
        /// Uses HmProtocol.Number, so 21.5 gives "21.5 °C" and 21 gives "21 °C".
        /// </summary>
        public string Celsius(double value) => HmProtocol.Number(value) + " °C";
        public string Heating => _pt ? "aquecendo" : "heating";
        public string Idle => _pt ? "em espera" : "idle";

        // Sensors.
        public string Motion => _pt ? "Movimento detectado" : "Motion detected";
        public string NoMotion => _pt ? "Sem movimento" : "No motion";
        public string ContactOpen => _pt ? "Aberto" : "Open";
        public string ContactClosed => _pt ? "Fechado" : "Closed";
        public string Unknown => "-";
        public string LightLevel(double value) => (_pt ? "Luminosidade " : "Light level ") + Percent(value);
        public string Battery(int percent) => (_pt ? "Bateria " : "Battery ") + percent.ToString(CultureInfo.InvariantCulture) + "%";
        public string BatteryLow => _pt ? "bateria baixa" : "low battery";

        public string ButtonName(int number) => (_pt ? "Entrada " : "Input ") + number.ToString(CultureInfo.InvariantCulture);
        /// <summary>
        /// The noun is singular only for exactly 1: "1 input" but "0 inputs".
        /// </summary>
        public string InputsCount(int count) => count.ToString(CultureInfo.InvariantCulture) + (_pt ? (count == 1 ? " entrada" : " entradas") : (count == 1 ? " input" : " inputs"));
        /// <summary>
        /// A null color gives an empty string.
        /// </summary>
        public string ColorName(HmColor color) => color == null ? string.Empty : (_pt ? color.Portuguese : color.English);
    }
}
