using Microsoft.AspNetCore.Components;

namespace SolbeLor.Embedded.WebInterface.Pages;

[Route("/error")]
public partial class Error
{
}
