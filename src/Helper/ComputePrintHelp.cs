/*
 * Renders a list of compute devices as a rounded Spectre.Console table, one row per device showing
 * its name, id, class and bolded type, under a colored title. DisplayDevices supplies a default
 * title and then hands off to the private table builder.
 */
using Torritix.ModelManagement.Framework.CLI.DataObjects;
using Spectre.Console;

namespace Torritix.ModelManagement.Framework.CLI.Helper
{
    public static class ComputePrintHelp
    {
        public static void DisplayDevices(List<ComputeDevice> devices, string title, string color = "white")
        {
            if (string.IsNullOrWhiteSpace(title))
            {
                title = "Hardware Information";
            }
            PrintDevicesTable(devices, title, color);
        }

        private static void PrintDevicesTable(List<ComputeDevice> devices, string title, string color)
        {
            // A null or empty list prints a gray notice instead of drawing an empty table.
            if (devices == null || devices.Count == 0)
            {
                AnsiConsole.MarkupLine("[italic gray]No devices found.[/]");
                return;
            }

            var table = new Table()
                .Border(TableBorder.Rounded)
                .BorderColor(Color.Grey37)
                .Title($"[{color} bold]{EscapeMarkup(title)}[/]");

            table.AddColumn("[bold]Name[/]");
            table.AddColumn("[bold]GUID/ID[/]");
            table.AddColumn("[bold]Class[/]");
            table.AddColumn("[bold]Type[/]");

            foreach (var dev in devices)
            {
                table.AddRow(dev.Name, dev.Id, dev.Class, $"[bold]{dev.Type}[/]");
            }

            AnsiConsole.Write(table);
        }


        private static string EscapeMarkup(string text)
        {
            // Each bracket is doubled so Spectre prints it literally rather than reading it as a
            // style tag; for example, the title "GPU [0]" becomes "GPU [[0]]".
            return text.Replace("[", "[[").Replace("]", "]]");
        }

    }
}
