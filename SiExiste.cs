/*
 * Declares a four-value enumeration: Error, Completar, Sobrescribir and OtroNombre.
 */
namespace Solvivan;

public enum SiExiste { Error, Completar, Sobrescribir, OtroNombre }
