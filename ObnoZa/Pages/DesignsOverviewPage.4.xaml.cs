/*
 * Shell navigation copies the "port" query value into Port on this page.
 */
namespace ObnoZa.Pages
{
    [QueryProperty(nameof(Port), "port")]
    public partial class DesignsOverviewPage : ContentPage
    {
        /// <summary>
        /// Stays null when navigation supplies no "port" query value.
        /// </summary>
        public string? Port { get; set; }
    }
}
