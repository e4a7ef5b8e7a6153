/*
 * Enumerates UI font roles and two easing curve kinds.
 */
namespace SolmeDor;

internal enum UiFontRole { Body, Heading, Display }
internal enum UiEasing { EaseOut, Smooth }
