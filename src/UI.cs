namespace UI {
}
