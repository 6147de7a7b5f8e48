// The Blend SDK's effects namespace (not served). Views/WelcomePage.xaml.cs imports it and uses none of its
// types, so it is declared empty here for that import to compile.
namespace Microsoft.Expression.Media.Effects
{
}
