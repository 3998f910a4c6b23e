namespace Model {
}
