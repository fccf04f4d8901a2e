using Microsoft.Maui.Controls;

namespace Indigo;

public partial class AdvisorHomePage : ContentPage
{
}
