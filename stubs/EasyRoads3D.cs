// Stand-in for the EasyRoads3D package, which no registry serves: GameController only says
// `using EasyRoads3D;`, and this declaration answers it.
namespace EasyRoads3D
{
}
