namespace Game.Math {
}
