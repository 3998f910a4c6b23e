namespace Core {
}
