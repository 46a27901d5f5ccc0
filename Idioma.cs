/*
 * Supplies the interface text in Spanish or English, looked up by key, and translates the labels
 * of template fields. The static Actual holds the chosen language and is shared by every lookup.
 * Elegir is the only place that changes it, so any text read before Elegir runs comes out in
 * Spanish. T uses Actual to choose between the Es and En tables and can fill numbered arguments
 * into the text. EtiquetaCampo uses Actual and the CamposEn table to swap a field label for its
 * English word, but only when the label is still the field's own id.
 */
namespace Solvivan;

/// <summary>
/// Textos de la interfaz en español y en inglés, buscados por clave.
/// </summary>
public static class Idioma
{
    /// <summary>
    /// Starts as "es" and stays Spanish until Elegir runs. Elegir only ever stores "es" or "en". T
    /// and EtiquetaCampo compare it only against "en", so any other value behaves as Spanish in
    /// both. The private setter keeps Elegir as the single way to change the language, which lets
    /// callers read the value without being able to move it.
    /// </summary>
    public static string Actual { get; private set; } = "es";

    /// <summary>
    /// Maps a normalized field id to its English label, for use by EtiquetaCampo alone. Lookups use
    /// the result of Claves.Normalizar with the default ordinal, case-sensitive comparer. A key
    /// therefore only matches if it is spelled exactly the way Normalizar returns ids, which is why
    /// every key here is written in lower case. Several ids share one label: "correo" and "email"
    /// both give "Email", "ano" and "anio" both give "Year", and "objeto" and "asunto" both give
    /// "Subject". The indexer initializer overwrites on a repeated key instead of throwing, so a
    /// duplicate would silently keep the later value.
    /// </summary>
    private static readonly Dictionary<string, string> CamposEn = new()
    {
        ["nombre"] = "Name", ["cliente"] = "Client", ["entidad"] = "Organisation",
        ["fecha"] = "Date", ["importe"] = "Amount", ["titulo"] = "Title",
        ["descripcion"] = "Description", ["autor"] = "Author", ["proyecto"] = "Project",
        ["objeto"] = "Subject", ["sede"] = "Site", ["edicion"] = "Edition",
        ["numero"] = "Number", ["empresa"] = "Company", ["contacto"] = "Contact",
        ["telefono"] = "Phone", ["correo"] = "Email", ["email"] = "Email",
        ["direccion"] = "Address", ["ciudad"] = "City", ["pais"] = "Country",
        ["entrega"] = "Delivery", ["inicio"] = "Start", ["fin"] = "End",
        ["duracion"] = "Duration", ["total"] = "Total", ["iva"] = "VAT",
        ["presupuesto"] = "Budget", ["responsable"] = "Owner", ["director"] = "Director",
        ["productor"] = "Producer", ["formato"] = "Format", ["notas"] = "Notes",
        ["observaciones"] = "Remarks", ["referencia"] = "Reference", ["codigo"] = "Code",
        ["version"] = "Version", ["lugar"] = "Place", ["ano"] = "Year", ["anio"] = "Year",
        ["mes"] = "Month", ["compositor"] = "Composer", ["pelicula"] = "Film",
        ["escena"] = "Scene", ["tema"] = "Theme", ["estudio"] = "Studio",
        ["cancion"] = "Song", ["artista"] = "Artist", ["genero"] = "Genre",
        ["idioma"] = "Language", ["precio"] = "Price", ["cantidad"] = "Quantity",
        ["asunto"] = "Subject", ["expediente"] = "Case file",
        ["destinatario"] = "Recipient", ["remitente"] = "Sender",
        ["lotes"] = "Lots", ["participantes"] = "Participants",
    };

    /// <summary>
    /// Elige el idioma. "es" y "en" se toman tal cual; cualquier otra cosa,
    /// como "auto", mira el de Windows: español si Windows lo está, si no inglés.
    /// </summary>
    public static void Elegir(string preferido)
    {
        // Only the exact lowercase strings "es" and "en" are taken as given. The pattern is
        // case-sensitive, so "ES", "auto", an empty string or null all fall through to the Windows
        // UI culture. Only a two-letter name of exactly "es" gives Spanish. For example, "es-MX"
        // or "es-ES" reduces to "es" and gives Spanish, while "ca-ES" reduces to "ca" and gives
        // English. The result is computed once, at the moment of the call. Changing the Windows
        // language later does not move Actual until Elegir is called again.
        if (preferido is "es" or "en")
            Actual = preferido;
        else
            Actual = System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "es"
                ? "es" : "en";
    }

    /// <summary>
    /// Etiqueta de un campo: la que traiga la plantilla, o su traducción
    /// cuando la cadena es la de origen. Una etiqueta propia, distinta del id,
    /// manda siempre.
    /// </summary>
    public static string EtiquetaCampo(string id, string etiqueta)
    {
        // Takes the template's label when it has any visible text; otherwise, including null, it
        // falls back to the id. From here on, es is the text that will be shown in Spanish. For
        // example, id "Entidad" with a blank label gives "Entidad", and a label "Entidad
        // contratante" stays as written.
        var es = string.IsNullOrWhiteSpace(etiqueta) ? id : etiqueta;
        // In Spanish, or in any state other than "en", the text is returned untouched. The
        // translation table is never consulted.
        if (Actual == "en")
        {
            // The normalized id is both the key into CamposEn and the reference the label is
            // compared against. This ties the translation to the field id rather than to whatever
            // wording the label has.
            var clave = Claves.Normalizar(id);
            // Translates only when the label normalizes to the same thing as the id, which means
            // the template did not give the field a wording of its own. A custom label always
            // wins, even in English. For example, id "Entidad" with an empty label gives
            // "Organisation" if Normalizar turns "Entidad" into "entidad". A label "Entidad
            // contratante" does not normalize to the id, so it is shown as written. An id with no
            // entry in CamposEn also keeps its Spanish text.
            if (Claves.Normalizar(es) == clave && CamposEn.TryGetValue(clave, out var en))
                return en;
        }
        // Reached in Spanish, when the label differs from the id, or when the normalized id has no
        // English entry. In each case the caller gets the template's own text, or the id when the
        // label was blank.
        return es;
    }

    /// <summary>
    /// Holds the Spanish text for every interface key; T reads it whenever Actual is not "en".
    /// Items such as {0} and {1} are filled by the T overload that takes arguments. Doubled braces
    /// such as {{Campo}} in "acerca.texto" come out as single braces only when the text passes
    /// through string.Format. Read through the one-argument T, they stay doubled. Texts holding
    /// single-brace markers like {Edicion} or {Numero} fail in string.Format, so given arguments
    /// they fall back to the raw text. A key missing here is not looked up in En: T returns the key
    /// itself.
    /// </summary>
    private static readonly Dictionary<string, string> Es = new()
    {
        ["app"] = "Solvivan",
        ["lema"] = "Crea cualquier plantilla, su árbol de carpetas y rellena sus documentos.",

        ["tab.nuevo"] = "Crear",
        ["tab.plantillas"] = "Plantillas",

        ["arbol.carpeta"] = "Nueva carpeta",
        ["arbol.carpeta.nombre"] = "Nombre de la carpeta (puede llevar marcas, como {Edicion}):",
        ["arbol.carpeta.en"] = "Nombre de la carpeta nueva dentro de «{0}» (puede llevar marcas, como {{Edicion}}):",
        ["arbol.raiz"] = "Arbol (raíz del proyecto)",
        ["arbol.docs"] = "Añadir documentos…",
        ["arbol.docs.elige"] = "Documentos que se copiarán a la carpeta seleccionada del árbol",
        ["arbol.docs.existe"] = "ya existe en esa carpeta",
        ["arbol.quitar"] = "Quitar",
        ["arbol.quitar.confirma"] = "¿Enviar «{0}» a la papelera? Sólo afecta a la plantilla, no a los proyectos ya creados.",

        ["menu.archivo"] = "Archivo",
        ["menu.plantillas.carpeta"] = "Abrir la carpeta de plantillas",
        ["menu.registro"] = "Abrir el registro de proyectos",
        ["menu.salir"] = "Salir",

        ["menu.idioma"] = "Idioma",
        ["menu.idioma.auto"] = "El de Windows",

        ["menu.ayuda"] = "Ayuda",
        ["menu.acerca"] = "Acerca de",

        ["plantilla"] = "Plantilla",
        ["numero"] = "Número",
        ["numero.siguiente"] = "siguiente en la categoría {0}",
        ["numero.sin"] = "esta plantilla no numera",
        ["destino"] = "Destino",
        ["examinar"] = "…",
        ["abrir.al.terminar"] = "Abrir la carpeta al terminar",
        ["crear"] = "Crear proyecto",
        ["crear.unidad"] = "Crear {0}",
        ["pl.unidad"] = "Qué crea",
        ["pl.unidad.ayuda"] = "La palabra del botón Crear: expediente, banda sonora, convenio, proyecto de vídeo… Vacío: «proyecto».",
        ["se.creara"] = "Se creará:",
        ["recientes"] = "Recientes",
        ["recientes.abrir"] = "Abrir",
        ["sin.plantillas"] = "No hay plantillas en {0}.\n\nCrea una desde la pestaña Plantillas o importa una de Post Haste.",
        ["obligatorio"] = "El campo «{0}» es obligatorio.",
        ["numero.obligatorio"] = "Esta plantilla numera los proyectos: falta el número.",
        ["creado"] = "Creado {0}: {1} carpetas, {2} ficheros, {3} marcas rellenadas.",
        ["creado.avisos"] = "Marcas sin valor, dejadas tal cual: {0}",
        ["error"] = "Error",
        ["listo"] = "Listo.",
        ["elige.destino"] = "Carpeta donde se creará el proyecto",

        ["pl.nueva"] = "Nueva",
        ["pl.importar"] = "Importar de Post Haste…",
        ["pl.carpeta"] = "Abrir carpeta",
        ["pl.eliminar"] = "Eliminar",
        ["pl.guardar"] = "Guardar cambios",
        ["pl.nombre"] = "Nombre",
        ["pl.descripcion"] = "Descripción",
        ["pl.destino"] = "Destino",
        ["pl.categoria"] = "Categoría",
        ["pl.categoria.ayuda"] = "p. ej. 26 → 26.01, 26.02… Vacío: sin numerar",
        ["pl.patron"] = "Patrón del nombre",
        ["pl.patron.ayuda"] = "Marcas: {Numero} {Fecha} {Año} {Usuario} y cualquier campo",
        ["pl.campos"] = "Campos que pide",
        ["pl.campo.id"] = "Id",
        ["pl.campo.etiqueta"] = "Etiqueta",
        ["pl.campo.obligatorio"] = "Oblig.",
        ["pl.campo.historial"] = "Hist.",
        ["pl.campo.defecto"] = "Por defecto",
        ["pl.arbol"] = "Carpetas y documentos",
        ["pl.arbol.ayuda"] = "Es la carpeta Arbol de la plantilla; edítala en el Explorador. {Campo} en nombres, {{Campo}} dentro de los documentos.",
        ["pl.arbol.vacio"] = "(vacío)",
        ["pl.nueva.nombre"] = "Nombre de la plantilla nueva:",
        ["pl.nueva.titulo"] = "Nueva plantilla",
        ["pl.importar.elige"] = "Elige la carpeta .pht de la plantilla de Post Haste",
        ["pl.importada"] = "Importada «{0}» con {1} campos. Revisa destino, categoría y patrón, y guarda.",
        ["pl.eliminar.confirma"] = "¿Enviar la plantilla «{0}» a la papelera?",
        ["pl.guardada"] = "Plantilla guardada.",

        ["pl.refrescar"] = "Refrescar",

        ["si"] = "Sí",
        ["no"] = "No",
        ["aceptar"] = "Aceptar",
        ["cancelar"] = "Cancelar",
        ["acerca.texto"] =
            "Solvivan {0}\n\n" +
            "Crea cualquier plantilla, su árbol de carpetas y rellena sus documentos, " +
            "incluidas las marcas {{Campo}} dentro de Word, Excel y PowerPoint.\n\n" +
            "El diseño, el desarrollo y la propia aplicación son " +
            "propiedad de Torroria Soltavia, S.L.\n" +
            "https://producto.example\n\n" +
            "Plantillas: {1}",
        ["guardar"] = "Guardar",

        ["menu.opciones"] = "Opciones…",
        ["tab.expedientes"] = "Proyectos",
        ["op.titulo"] = "Opciones",
        ["op.intro"] = "Todo lo de abajo es opcional. Sin marcar nada, Solvivan hace lo básico: crear la carpeta del proyecto desde la plantilla y rellenar las marcas.",
        ["op.grupo.general"] = "Carpeta de plantillas",
        ["op.plantillas.d"] = "Dónde están las plantillas. De fábrica, la carpeta «Plantillas» junto al programa. Puede ser una carpeta compartida, por ejemplo en el NAS, para que varias personas usen las mismas. Al cambiarla, si la nueva está vacía, Solvivan ofrece mover ahí las que hay.",
        ["op.plantillas.elige"] = "Carpeta donde viven las plantillas",
        ["op.plantillas.mover"] = "La carpeta nueva está vacía. ¿Mover ahí las {0} plantillas actuales?\n\n{1}",
        ["op.grupo.documentos"] = "Documentos",
        ["op.grupo.seguimiento"] = "Seguimiento",
        ["op.grupo.compartir"] = "Compartir",
        ["op.grupo.pequenas"] = "Detalles",
        ["op.formato"] = "Marcas con formato",
        ["op.formato.d"] = "Dónde: dentro de los documentos y en los nombres del árbol; la ventana Marcas… de cada plantilla lista los formatos. {{Fecha:larga}} → «8 de septiembre de 2026», {{Fecha:corta}}, {{Entidad:mayusculas}}, {{Nombre:capital}}, {{Importe:moneda}} o cualquier formato de fecha como {{Fecha:dd/MM/yyyy}}. En nombres de carpeta y fichero, donde Windows no admite «:», se usa una coma: «Informe {Entidad,mayusculas}.docx».",
        ["op.tipos"] = "Tipos de campo y documentos condicionales",
        ["op.tipos.d"] = "Dónde: columnas Tipo y Opciones de la tabla de campos, en Plantillas; el formulario de Crear cambia según el tipo. En plantilla.json cada campo puede ser \"tipo\": \"fecha\", \"opciones\" (con su lista), \"sino\", \"importe\" o \"numero\". Y un fichero o carpeta llamado «{si Procedimiento=simplificado} PCAP.dotx» sólo se copia cuando se cumple; «{no Campo=Valor}» al revés, y «{si Urgente}» si el campo sí/no está marcado.",
        ["op.calculados"] = "Campos calculados",
        ["op.calculados.d"] = "Dónde: columna Fórmula de la tabla de campos, en Plantillas; en Crear el campo sale calculado y sin editar. Un campo con \"formula\" en plantilla.json se rellena solo y no se edita: \"PBL * Anios\", \"redondear(PBL * 1.21, 2)\", \"si(Procedimiento = simplificado, PBL * 0.5, PBL)\". Funciones: redondear, min, max, abs, si, vacio, unir. Vale para importes múltiples como PBL, VEC, IVA y total.",
        ["calculado"] = "calculado",
        ["formula.fallo"] = "Fórmula: {0}",
        ["op.indice"] = "Índice del proyecto",
        ["op.indice.d"] = "Dónde: automático al crear. Deja un LEEME.md en la raíz de cada proyecto con los datos del alta y la lista de documentos.",
        ["op.estado"] = "Sección «Proyectos» con el estado de cada uno",
        ["op.estado.d"] = "Dónde: añade «Proyectos» en la cabecera, junto a Crear y Plantillas. Lista los proyectos de cada plantilla y compara su contenido con el árbol de la plantilla: qué documentos faltan y qué carpetas siguen vacías.",
        ["op.archivar"] = "Botón «Archivar»",
        ["op.archivar.d"] = "Dónde: botón en la sección Proyectos. Mueve un proyecto terminado a la carpeta de archivo, dentro de una subcarpeta con el año.",
        ["op.archivar.carpeta"] = "Carpeta de archivo",
        ["op.obsidian"] = "Nota en Obsidian por cada proyecto",
        ["op.obsidian.d"] = "Dónde: automático al crear. Al crear, escribe una nota Markdown con los campos y un enlace a la carpeta, en la carpeta del vault que indiques.",
        ["op.obsidian.carpeta"] = "Carpeta de notas",
        ["op.exportar"] = "Exportar e importar plantillas",
        ["op.exportar.d"] = "Dónde: botones Exportar… e Importar… en Plantillas. Botones para guardar una plantilla como un único fichero .solvivan y para cargar uno recibido.",
        ["op.concurrente"] = "Aviso de edición concurrente",
        ["op.concurrente.d"] = "Dónde: al pulsar Guardar cambios en Plantillas. Si plantilla.json cambió en disco desde que la abriste, por ejemplo por otra persona en la carpeta compartida, avisa antes de sobrescribir.",
        ["op.masiva"] = "Alta masiva desde CSV",
        ["op.masiva.d"] = "Dónde: botón Alta masiva… en Crear. Un botón que crea un proyecto por cada fila de un CSV cuya primera fila lleva los ids de los campos. Una columna «Numero» opcional fija el número.",
        ["op.ventana"] = "Recordar tamaño y posición de la ventana",
        ["op.ventana.d"] = "Abre como la cerraste, maximizada incluida.",
        ["op.atajos"] = "Atajos de teclado",
        ["op.atajos.d"] = "Ctrl+Intro crea el proyecto, Ctrl+N limpia el formulario, Ctrl+1, Ctrl+2 y Ctrl+3 cambian de sección, Ctrl+, abre Opciones.",
        ["op.validacion"] = "Validación por patrón",
        ["op.validacion.d"] = "Dónde: columna Patrón de la tabla de campos, en Plantillas; se comprueba al crear. Cada campo puede llevar \"patron\" con una expresión regular; si el valor no la cumple, no se crea. Por ejemplo un NIF: ^[0-9]{8}[A-Z]$",
        ["op.explorador"] = "«Nuevo proyecto aquí» en el Explorador",
        ["op.explorador.d"] = "Añade una entrada al menú contextual de las carpetas de Windows que abre Solvivan con esa carpeta como destino. Sólo para tu usuario, sin administrador.",
        ["op.oscuro"] = "Modo oscuro",
        ["op.oscuro.d"] = "Paleta oscura para toda la aplicación.",
        ["ex.completo"] = "Completo",
        ["ex.faltan"] = "Faltan {0}",
        ["ex.vacias"] = "{0} carpetas vacías",
        ["ex.detalle.faltan"] = "Falta:",
        ["ex.detalle.vacias"] = "Carpetas vacías:",
        ["ex.ninguno"] = "No hay proyectos en {0}",
        ["ex.abrir"] = "Abrir carpeta",
        ["ex.archivar"] = "Archivar",
        ["ex.archivar.confirma"] = "¿Mover «{0}» a {1}?",
        ["ex.archivado"] = "Archivado en {0}",
        ["ex.modificado"] = "Modificado",
        ["ex.estado"] = "Estado",
        ["ex.nombre"] = "Proyecto",
        ["masiva"] = "Alta masiva desde CSV…",
        ["masiva.elige"] = "Elige el CSV: primera fila con los ids de los campos, columna Numero opcional",
        ["masiva.resultado"] = "{0} proyectos creados, {1} con error.",
        ["exportar"] = "Exportar…",
        ["importar"] = "Importar .solvivan…",
        ["exportar.elige"] = "Guardar la plantilla como",
        ["importar.elige"] = "Elige un fichero .solvivan",
        ["exportado"] = "Plantilla exportada a {0}",
        ["importada"] = "Importada «{0}».",
        ["concurrente"] = "plantilla.json ha cambiado en disco desde que lo abriste, quizá otra persona. ¿Sobrescribir con tus cambios?",
        ["validacion.fallo"] = "El campo «{0}» no tiene el formato esperado.",
        ["validacion.opcion"] = "El campo «{0}» debe ser uno de: {1}.",
        ["nota.escrita"] = "Nota escrita: {0}",
        ["nota.fallo"] = "No se pudo escribir la nota: {0}",
        ["omitidos"] = "{0} omitidos por condición",
        ["explorador.texto"] = "Nuevo proyecto aquí",
        ["explorador.fallo"] = "No se pudo cambiar el menú del Explorador: {0}",
        ["op.grupo.vivos"] = "Proyectos vivos",
        ["op.actualizar"] = "Actualizar un proyecto",
        ["op.actualizar.d"] = "Botón en la sección Proyectos: cambias los datos y Solvivan vuelve a rellenar los documentos que nadie ha tocado desde que se crearon, renombra lo que cambie de nombre y guarda los datos nuevos. Los documentos editados a mano se respetan salvo que los marques.",
        ["op.rellenar"] = "Rellenar un documento suelto",
        ["op.rellenar.d"] = "Suelta un Word con marcas sobre la lista de proyectos, o usa el botón: se copia al proyecto seleccionado y se rellena con sus datos. Para documentos que llegan a mitad de proyecto.",
        ["op.listas"] = "Listas y bloques repetidos",
        ["op.listas.d"] = "Dónde: tipo «lista» en la tabla de campos; en Crear el campo admite varias líneas. Un campo de tipo «lista» admite varias líneas, una por elemento (lotes, cursos…). En el documento, lo que va entre {{#Lotes}} y {{/Lotes}} se repite por cada línea: {{.}} es la línea, {{.1}} {{.2}} sus columnas separadas por |, {{#}} el número. En una tabla de Word se repite la fila.",
        ["op.previa"] = "Vista previa",
        ["op.previa.d"] = "Botón en Crear que rellena un documento de la plantilla con lo que hayas escrito y lo abre en solo lectura, sin crear la carpeta.",
        ["op.fases"] = "Fases del proyecto",
        ["op.fases.d"] = "Dónde: fila Fases en Plantillas; columna Fase y botón Fase… en Proyectos. La plantilla define sus fases (Inicio | Pliegos | Mesa | Adjudicado). En Proyectos se ve en qué fase está cada uno y se cambia con un botón; la última fase cierra el proyecto.",
        ["op.plazos"] = "Avisos de plazos",
        ["op.plazos.d"] = "Dónde: columna Plazo de la tabla de campos; columna Plazo en Proyectos y aviso al arrancar. Los campos de fecha marcados como «plazo» en la plantilla avisan: al abrir, un aviso con los proyectos que vencen en los próximos días o ya vencieron, y una columna Plazo en Proyectos.",
        ["op.plazos.dias"] = "Días de antelación",
        ["op.exportar.lista"] = "Exportar la lista de proyectos",
        ["op.exportar.lista.d"] = "Botón en Proyectos que guarda un CSV con todos los proyectos de todas las plantillas, sus datos, fase, plazo y estado. Se abre con Excel.",
        ["op.actualizaciones"] = "Buscar versiones nuevas al arrancar",
        ["op.actualizaciones.d"] = "Solvivan mira un fichero version.json en una carpeta (por ejemplo del NAS) o en una URL. Si hay una versión más nueva, lo dice en la barra de estado y la instala con un clic.",
        ["op.actualizaciones.url"] = "Carpeta o URL",
        ["op.buscar"] = "Cuadro de búsqueda",
        ["op.buscar.d"] = "Un cuadro para filtrar Recientes y Proyectos por cualquier texto: nombre, número, entidad, fase…",
        ["buscar"] = "Buscar…",
        ["previa"] = "Vista previa…",
        ["previa.elige"] = "Documento de la plantilla que quieres ver relleno",
        ["previa.ninguno"] = "La plantilla no tiene documentos de Word, Excel, PowerPoint o texto.",
        ["previa.hecha"] = "Vista previa abierta en solo lectura: {0}",
        ["plazos.banner"] = "{0} proyectos vencen en {1} días o ya han vencido. Míralos en Proyectos.",
        ["plazos.dias"] = "{0} días",
        ["plazos.vencido"] = "vencido hace {0} días",
        ["plazos.hoy"] = "vence hoy",
        ["ex.fase"] = "Fase",
        ["ex.plazo"] = "Plazo",
        ["ex.cambiar.fase"] = "Fase…",
        ["ex.fase.elige"] = "Fase de «{0}»",
        ["ex.fase.sin"] = "La plantilla «{0}» no define fases. Se ponen en la sección Plantillas, separadas por barras.",
        ["ex.actualizar"] = "Actualizar…",
        ["ex.rellenar"] = "Rellenar documento…",
        ["ex.rellenar.elige"] = "Documentos con marcas que se copiarán al proyecto y se rellenarán con sus datos",
        ["ex.rellenado"] = "Rellenado: {0}",
        ["ex.exportar"] = "Exportar CSV…",
        ["ex.exportado"] = "{0} proyectos exportados a {1}",
        ["ex.sin.marcador"] = "Este proyecto no tiene marcador de Solvivan: se creó antes de esta versión o a mano.",
        ["act.titulo"] = "Actualizar «{0}»",
        ["act.intro"] = "Cambia los datos. Abajo, los documentos que se regenerarán con los datos nuevos: de serie, los que nadie ha tocado desde que se crearon. Los editados a mano quedan como están, salvo que los marques.",
        ["act.col.regenerar"] = "Regenerar",
        ["act.col.fichero"] = "Documento",
        ["act.col.nuevo"] = "Nombre nuevo",
        ["act.col.estado"] = "Estado",
        ["act.renombrar"] = "Renombrar la carpeta del proyecto a «{0}»",
        ["act.mismo.nombre"] = "el nombre de la carpeta no cambia",
        ["act.aplicar"] = "Aplicar",
        ["act.hecho"] = "Actualizado {0}: {1} documentos regenerados, {2} renombrados.",
        ["act.editado.aviso"] = "«editado»: difiere de lo que generó Solvivan; si lo marcas, se sobrescribe. «nuevo»: no existía y se crea.",
        ["version.nueva"] = "Versión nueva disponible: {0}. Clic aquí para instalarla.",
        ["version.instalando"] = "Instalando la versión {0}. Solvivan se cerrará.",
        ["pl.fases"] = "Fases",
        ["pl.fases.ayuda"] = "Separadas por barras: Inicio | Pliegos | Mesa | Adjudicado. La última cierra el proyecto.",
        ["pl.campo.plazo"] = "Plazo",
        ["pl.campo.anadir"] = "Añadir campo",
        ["pl.campo.quitar"] = "Quitar campo",
        ["ayuda.titulo"] = "Cómo funciona Solvivan",
        ["col.id"] = "Id: el nombre corto del campo, sin espacios ni acentos. Es lo que se escribe entre llaves en documentos y nombres: {{Id}} y {Id}.",
        ["col.etiqueta"] = "Etiqueta: lo que se lee en el formulario de Crear. Puede llevar espacios y acentos.",
        ["col.tipo"] = "Tipo: texto (por defecto), fecha (calendario), opciones (lista cerrada), sino (casilla), importe (dinero) o numero. Requiere la opción «Tipos de campo».",
        ["col.opciones"] = "Sólo para el tipo «opciones»: los valores de la lista separados por barras, por ejemplo: Madrid | Burgos.",
        ["col.oblig"] = "Obligatorio: sin este dato no se crea.",
        ["col.hist"] = "Historial: recuerda lo escrito otras veces y lo sugiere.",
        ["col.defecto"] = "Valor por defecto: con lo que aparece rellenado el campo.",
        ["col.patron"] = "Patrón: expresión regular que debe cumplir el valor, por ejemplo ^[0-9]{8}[A-Z]$ para un NIF. Requiere la opción «Validación».",
        ["col.formula"] = "Fórmula: si se rellena, el campo se calcula solo a partir de otros, por ejemplo PBL * Anios. Requiere la opción «Campos calculados». La ventana Marcas… lista las funciones.",
        ["ayuda.texto"] =
            "# Qué hace\n" +
            "Solvivan crea una carpeta nueva a partir de una plantilla: copia su árbol de carpetas " +
            "y documentos, pone nombre a la carpeta según un patrón y rellena las marcas {{Campo}} " +
            "dentro de los documentos de Word, Excel y PowerPoint con los datos que escribes en el formulario.\n\n" +
            "# Crear\n" +
            "- Elige la plantilla y rellena los campos. Los marcados con * son obligatorios.\n" +
            "- El número lo propone Solvivan mirando lo que ya hay en la carpeta de destino: con " +
            "categoría 26 y proyectos 26.01 y 26.02, propone 26.03. Puedes cambiarlo.\n" +
            "- «Se creará» muestra el nombre que tendrá la carpeta, en vivo, mientras escribes.\n" +
            "- Crear proyecto hace la carpeta, copia y rellena, y la abre si la casilla está marcada. " +
            "Cada proyecto queda apuntado en Recientes; doble clic abre su carpeta.\n\n" +
            "# Plantillas\n" +
            "- Una plantilla es una carpeta dentro de Plantillas con un fichero plantilla.json y una " +
            "carpeta Arbol. El árbol es lo que se copiará a cada proyecto.\n" +
            "- Nombre, descripción, destino (dónde se crean los proyectos), categoría (el número de " +
            "la serie: 26 → 26.01, 26.02…; vacía para no numerar) y patrón del nombre de la carpeta, " +
            "por ejemplo {Numero} {Entidad} - {Nombre}.\n" +
            "- Campos que pide: una fila por dato. «Añadir campo» (o la última fila vacía, en " +
            "Windows) añade uno; «Quitar campo» borra el seleccionado. Pasa el ratón por el título " +
            "de cada columna para ver qué significa.\n" +
            "- Carpetas y documentos: el árbol. Selecciona dónde y usa Nueva carpeta, Añadir " +
            "documentos… o Quitar. Selecciona «Arbol (raíz)» o haz clic en el vacío para crear en " +
            "el primer nivel. Doble clic abre un documento para editarlo.\n" +
            "- Guardar cambios escribe plantilla.json. Nueva crea una plantilla vacía; Importar de " +
            "Post Haste convierte una carpeta .pht; Eliminar la envía a la papelera.\n\n" +
            "# Marcas\n" +
            "- En los nombres de carpetas y ficheros del árbol: {Campo}, con una llave. Ejemplo: " +
            "Informe {Entidad}.docx.\n" +
            "- Dentro de los documentos: {{Campo}}, con dos llaves. Ejemplo: Convenio con {{Entidad}}. " +
            "Escríbelas del tirón; Solvivan las encuentra aunque Word las parta por dentro.\n" +
            "- Siempre existen {{Numero}}, {{Fecha}}, {{Año}}, {{Usuario}} y {{Plantilla}}. Se " +
            "aceptan con o sin acentos y sin distinguir mayúsculas.\n" +
            "- La ventana Marcas… lista todas las de la plantilla y las copia al portapapeles.\n" +
            "- Una marca sin valor se deja tal cual y se avisa en la barra de estado.\n\n" +
            "# Opciones\n" +
            "Todo lo que no es lo básico está apagado de fábrica y se activa con casillas en el " +
            "menú ⋯ › Opciones; cada una explica qué hace. Las más útiles para documentos: Marcas " +
            "con formato ({{Fecha:larga}}, {{Importe:moneda}}, {{Importe:letras}}), Tipos de campo " +
            "(fechas con calendario, listas, importes, y ficheros que sólo se copian si se cumple " +
            "una condición) y Campos calculados (un campo con fórmula, como el VEC a partir del " +
            "importe anual).\n\n" +
            "\n# Proyectos vivos\n" +
            "Opciones para seguir un proyecto después de crearlo, en la sección Proyectos:\n" +
            "- Actualizar proyecto: cambia los datos de un proyecto ya creado y regenera los " +
            "documentos que no has tocado; los editados a mano se respetan y se avisa de cuáles " +
            "son. Puede renombrar la carpeta.\n" +
            "- Rellenar un documento suelto: arrastra un Word, Excel o texto sobre el proyecto (o " +
            "usa el botón) y se rellena con sus datos.\n" +
            "- Listas y bloques repetidos: un campo de tipo lista admite una línea por elemento; en " +
            "el documento, {{#Lotes}} … {{/Lotes}} repite la fila de tabla o el párrafo por cada " +
            "elemento, con {{.}} el elemento, {{.1}} {{.2}} sus partes separadas por | y {{#}} el " +
            "número de orden.\n" +
            "- Vista previa: antes de crear, muestra el árbol resultante y los nombres ya sustituidos.\n" +
            "- Fases: la plantilla define fases (Inicio | Pliegos | Mesa | Adjudicado) y cada " +
            "proyecto va cambiando de fase con el botón Fase…; la última lo da por cerrado.\n" +
            "- Avisos de plazos: un campo de fecha marcado como plazo aparece en la columna Plazo, " +
            "y al arrancar avisa de los que vencen en los días de antelación elegidos o ya vencieron.\n" +
            "- Exportar lista: la lista de proyectos a CSV para Excel.\n" +
            "- Buscar: filtra Proyectos y Recientes por lo que escribas, mirando también los datos " +
            "de cada alta.\n" +
            "- Buscar versiones nuevas: al arrancar lee version.json en la carpeta o URL indicada; " +
            "si hay una versión más nueva, un enlace en la barra de estado la instala.\n" +
            "# Solvivan Pro\n" +
            "Lo básico es gratis: plantillas de ejemplo, hasta dos plantillas propias y proyectos " +
            "sin límite. Solvivan Pro, con un solo pago y licencia para siempre, quita el límite de " +
            "plantillas y desbloquea las opciones marcadas «Pro» en Opciones. Se activa en ⋯ › " +
            "Activar Solvivan Pro con el correo de la compra y el código recibido; sirve en varios " +
            "equipos a la vez y, al cambiar de ordenador, basta con activar allí de nuevo.\n\n" +
            "# Dónde está cada cosa\n" +
            "- Plantillas: la carpeta Plantillas junto a Solvivan.exe. Se puede cambiar en config.json.\n" +
            "- Registro de proyectos: registro.csv junto al programa; alimenta Recientes. Bórralo o " +
            "edítalo para limpiarlo.\n" +
            "- Configuración y opciones: config.json junto al programa. Copiar la carpeta entera a " +
            "otro ordenador basta para llevarse todo.\n" +
            "- Historial de lo escrito en los campos: en tu perfil de Windows, carpeta " +
            "AppData\\Roaming\\Solvivan.\n\n" +
            "# Línea de comandos\n" +
            "Solvivan.exe --listar muestra las plantillas. Solvivan.exe --plantilla Convenio --campo " +
            "Entidad=TALDALIO --campo \"Nombre=Convenio master\" crea un proyecto sin abrir la ventana; " +
            "añade --sin-abrir para que no abra la carpeta. Sirve para scripts y para altas masivas. " +
            "Solvivan.exe --actualizar RUTA --campo Id=Valor actualiza un proyecto ya creado, y " +
            "--rellenar FICHERO --expediente RUTA rellena un documento suelto.",
        ["marcas"] = "Marcas…",
        ["marcas.titulo"] = "Marcas de «{0}»",
        ["marcas.marca"] = "Marca",
        ["marcas.que"] = "Qué pone",
        ["marcas.g.campos"] = "Campos de esta plantilla (dentro de los documentos)",
        ["marcas.g.fijas"] = "Marcas que existen siempre",
        ["marcas.g.nombres"] = "En nombres de carpetas y ficheros",
        ["marcas.g.funciones"] = "En la columna Fórmula de un campo",
        ["marcas.numero"] = "el número del proyecto, 26.01",
        ["marcas.nombres.simple"] = "una llave: el valor del campo en el nombre",
        ["marcas.nombres.formato"] = "con coma en vez de dos puntos, que Windows no admite",
        ["marcas.nombres.si"] = "se copia sólo si el campo vale eso",
        ["marcas.nombres.no"] = "se copia sólo si el campo NO vale eso",
        ["marcas.f.aritmetica"] = "sumas, restas, productos, divisiones y paréntesis; los ids de los campos sin llaves",
        ["marcas.f.redondear"] = "redondea a n decimales",
        ["marcas.f.si"] = "si la condición se cumple vale a, si no b; comparar con = <> < <= > >=",
        ["marcas.f.minmax"] = "el menor, el mayor, el valor absoluto",
        ["marcas.f.unir"] = "pega textos y números; los textos entre comillas simples",
        ["marcas.f.texto"] = "mayúsculas, minúsculas, número de letras, si está vacío",
        ["marcas.pista"] = "Doble clic o «Copiar» deja la marca en el portapapeles; pégala en el Word o en la fórmula.",
        ["marcas.copiar"] = "Copiar",
        ["marcas.copiada"] = "Copiada: {0}",
        ["cerrar"] = "Cerrar",
        ["version.titulo"] = "Versión nueva de Solvivan",
        ["version.texto"] = "Hay una versión nueva: {0}. Tienes la {1}.\n\nSe descarga e instala en un momento; Solvivan se cerrará y volverá a abrirse solo. Tus plantillas, proyectos y ajustes no se tocan.",
        ["version.instalar"] = "Instalar y reiniciar",
        ["version.luego"] = "Más tarde",
        ["version.luego.d"] = "Te lo vuelvo a proponer la próxima vez que abras Solvivan. Mientras tanto, el enlace de abajo la instala cuando quieras.",
        ["version.omitir"] = "Omitir esta versión",
        ["version.omitir.d"] = "No volver a avisar de la {0}; sí de las siguientes.",
        ["version.descargar"] = "Descargar la versión nueva",
        ["version.descargar.d"] = "Abre la página de descargas de producto.example; se instala como la primera vez.",
        ["crear.existe"] = "Ya existe un proyecto con ese nombre:\n{0}",
        ["crear.vacio"] = "El nombre del proyecto queda vacío. Revisa el patrón y los campos.",
        ["crear.sindestino"] = "La carpeta de destino no existe:\n{0}",
        ["existe.titulo"] = "La carpeta ya existe",
        ["existe.texto"] = "Ya existe:\n{0}\n\n¿Qué hacemos?",
        ["existe.completar"] = "Completar lo que falta",
        ["existe.completar.d"] = "Añade las carpetas y documentos de la plantilla que no estén. Lo que ya hay no se toca. Los datos del proyecto se actualizan con los de este formulario.",
        ["existe.sobrescribir"] = "Sustituir los documentos de la plantilla",
        ["existe.sobrescribir.d"] = "Vuelve a copiar y rellenar los documentos que vienen de la plantilla, perdiendo lo que se hubiera editado en ellos. Los ficheros que no son de la plantilla se conservan.",
        ["existe.otro"] = "Crear otra carpeta",
        ["existe.otro.d"] = "Crea una carpeta nueva con «(2)», «(3)»… al final del nombre y deja la existente como está.",
        ["creado.conservados"] = "{0} ya existían y se han conservado.",
        ["creado.sustituidos"] = "{0} sustituidos.",
        ["menu.licencia"] = "Activar Solvivan Pro…",
        ["menu.licencia.activa"] = "Licencia (Solvivan Pro activo)…",
        ["lic.titulo"] = "Solvivan Pro",
        ["lic.intro"] = "Un solo pago, para siempre: desbloquea todas las opciones Pro y las plantillas sin límite. Escribe el correo con el que hiciste la compra y el código que recibiste en él.",
        ["lic.email"] = "Correo de la compra",
        ["lic.codigo"] = "Código de licencia",
        ["lic.activar"] = "Activar",
        ["lic.comprar"] = "Comprar licencia…",
        ["lic.recuperar"] = "He perdido mi código: reenviármelo por correo",
        ["lic.conectando"] = "Comprobando la licencia…",
        ["lic.ok"] = "Solvivan Pro está activado en este equipo. Ya puedes marcar las opciones Pro en ⋯ › Opciones.",
        ["lic.activada"] = "Solvivan Pro está activo en este equipo.",
        ["lic.activada.desde"] = "Activado el {0} con el correo {1}.",
        ["lic.equipo"] = "Este equipo: {0}",
        ["lic.equipos"] = "Una licencia sirve en hasta {0} equipos a la vez. Si cambias de ordenador, actívala allí con el mismo correo y código; los equipos que llevan meses sin usarse se liberan solos.",
        ["lic.liberar"] = "Liberar este equipo",
        ["lic.liberar.confirmar"] = "¿Liberar la licencia en este equipo? Aquí se apagarán las opciones Pro y podrás activarla en otro ordenador.",
        ["lic.liberada"] = "Licencia liberada en este equipo.",
        ["lic.err.formato"] = "Faltan datos: hace falta el correo y el código completo, MOLD-XXXXX-XXXXX-XXXXX-XXXXX.",
        ["lic.err.red"] = "No hay conexión con el servidor de licencias. Comprueba internet y vuelve a intentarlo.",
        ["lic.err.no_existe"] = "Ese código no existe. Revisa que esté completo y bien copiado.",
        ["lic.err.email"] = "El correo no coincide con el de la compra de ese código.",
        ["lic.err.revocada"] = "Esa licencia fue anulada (por ejemplo, tras un reembolso). Si crees que es un error, escríbenos.",
        ["lic.err.liberada"] = "Este equipo fue liberado desde otro sitio. Vuelve a activar si quieres usarlo aquí.",
        ["lic.err.sin_equipos"] = "Esa licencia ya está activa en {0} equipos. Libérala en uno de ellos (⋯ › Licencia › Liberar este equipo) o escríbenos.",
        ["lic.err.firma"] = "El servidor devolvió una licencia que no vale para este equipo. Vuelve a intentarlo o escríbenos.",
        ["lic.err.servidor"] = "El servidor de licencias ha respondido con un error.",
        ["op.pro.aviso"] = "Las opciones marcadas «Pro» necesitan Solvivan Pro: un solo pago, licencia para siempre. Lo básico es gratis y sin límite de proyectos.",
        ["op.pro.activar"] = "Activar Solvivan Pro…",
        ["pro.etiqueta"] = "Pro",
        ["pro.limite.titulo"] = "Plantillas en la versión gratuita",
        ["pro.limite"] = "La versión gratuita admite {0} plantillas propias (las de ejemplo no cuentan) y proyectos sin límite. Con Solvivan Pro creas todas las plantillas que quieras y desbloqueas las opciones Pro.\n\n¿Activar Solvivan Pro ahora?",
        ["pro.recordatorio"] = "Solvivan hace más: marcas con formato, campos calculados, fases y plazos, actualizar proyectos… Solvivan Pro, un solo pago, para siempre.",
        ["pro.ver"] = "Ver",
        ["pro.luego"] = "Más tarde",
    };

    /// <summary>
    /// Holds the English text, with the same keys as Es; T reads it only when Actual is "en". For
    /// each key, the numbered items must match the Spanish ones in index and count. For example,
    /// "creado" uses {0} to {3} in both tables, so one set of arguments works in either language.
    /// The field ids, file names and option words inside the text, such as {Numero},
    /// plantilla.json, Arbol or "lista", are the same as in the Spanish entries, and only the
    /// surrounding prose changes. A key absent here shows up as the bare key in English even if Es
    /// has it.
    /// </summary>
    private static readonly Dictionary<string, string> En = new()
    {
        ["app"] = "Solvivan",
        ["lema"] = "Create any template, its folder tree, and fill in its documents.",

        ["tab.nuevo"] = "Create",
        ["tab.plantillas"] = "Templates",

        ["arbol.carpeta"] = "New folder",
        ["arbol.carpeta.nombre"] = "Folder name (may carry placeholders, such as {Edicion}):",
        ["arbol.carpeta.en"] = "Name of the new folder inside “{0}” (may carry placeholders, such as {{Edicion}}):",
        ["arbol.raiz"] = "Arbol (project root)",
        ["arbol.docs"] = "Add documents…",
        ["arbol.docs.elige"] = "Documents to copy into the selected folder of the tree",
        ["arbol.docs.existe"] = "already exists in that folder",
        ["arbol.quitar"] = "Remove",
        ["arbol.quitar.confirma"] = "Send “{0}” to the Recycle Bin? Only the template is affected, not projects already created.",

        ["menu.archivo"] = "File",
        ["menu.plantillas.carpeta"] = "Open templates folder",
        ["menu.registro"] = "Open project log",
        ["menu.salir"] = "Exit",

        ["menu.idioma"] = "Language",
        ["menu.idioma.auto"] = "Same as Windows",

        ["menu.ayuda"] = "Help",
        ["menu.acerca"] = "About",

        ["plantilla"] = "Template",
        ["numero"] = "Number",
        ["numero.siguiente"] = "next in category {0}",
        ["numero.sin"] = "this template does not number projects",
        ["destino"] = "Destination",
        ["examinar"] = "…",
        ["abrir.al.terminar"] = "Open folder when done",
        ["crear"] = "Create project",
        ["crear.unidad"] = "Create {0}",
        ["pl.unidad"] = "What it creates",
        ["pl.unidad.ayuda"] = "The word on the Create button: case file, soundtrack, agreement, video project… Empty: “project”.",
        ["se.creara"] = "Will create:",
        ["recientes"] = "Recent",
        ["recientes.abrir"] = "Open",
        ["sin.plantillas"] = "No templates in {0}.\n\nCreate one from the Templates tab or import one from Post Haste.",
        ["obligatorio"] = "The field “{0}” is required.",
        ["numero.obligatorio"] = "This template numbers projects: the number is missing.",
        ["creado"] = "Created {0}: {1} folders, {2} files, {3} placeholders filled.",
        ["creado.avisos"] = "Placeholders without a value, left as is: {0}",
        ["error"] = "Error",
        ["listo"] = "Ready.",
        ["elige.destino"] = "Folder where the project will be created",

        ["pl.nueva"] = "New",
        ["pl.importar"] = "Import from Post Haste…",
        ["pl.carpeta"] = "Open folder",
        ["pl.eliminar"] = "Delete",
        ["pl.guardar"] = "Save changes",
        ["pl.nombre"] = "Name",
        ["pl.descripcion"] = "Description",
        ["pl.destino"] = "Destination",
        ["pl.categoria"] = "Category",
        ["pl.categoria.ayuda"] = "e.g. 26 → 26.01, 26.02… Empty: no numbering",
        ["pl.patron"] = "Name pattern",
        ["pl.patron.ayuda"] = "Placeholders: {Numero} {Fecha} {Año} {Usuario} and any field",
        ["pl.campos"] = "Fields to fill in",
        ["pl.campo.id"] = "Id",
        ["pl.campo.etiqueta"] = "Label",
        ["pl.campo.obligatorio"] = "Req.",
        ["pl.campo.historial"] = "Hist.",
        ["pl.campo.defecto"] = "Default",
        ["pl.arbol"] = "Folders and documents",
        ["pl.arbol.ayuda"] = "This is the template's Arbol folder; edit it in Explorer. {Field} in names, {{Field}} inside documents.",
        ["pl.arbol.vacio"] = "(empty)",
        ["pl.nueva.nombre"] = "Name of the new template:",
        ["pl.nueva.titulo"] = "New template",
        ["pl.importar.elige"] = "Choose the .pht folder of the Post Haste template",
        ["pl.importada"] = "Imported “{0}” with {1} fields. Review destination, category and pattern, then save.",
        ["pl.eliminar.confirma"] = "Send template “{0}” to the Recycle Bin?",
        ["pl.guardada"] = "Template saved.",

        ["pl.refrescar"] = "Refresh",

        ["si"] = "Yes",
        ["no"] = "No",
        ["aceptar"] = "OK",
        ["cancelar"] = "Cancel",
        ["acerca.texto"] =
            "Solvivan {0}\n\n" +
            "Create any template, its folder tree, and fill in its documents, " +
            "including {{Field}} placeholders inside Word, Excel and PowerPoint.\n\n" +
            "The design, the development and the application itself are " +
            "property of Torroria Soltavia, S.L.\n" +
            "https://producto.example\n\n" +
            "Templates: {1}",
        ["guardar"] = "Save",

        ["menu.opciones"] = "Options…",
        ["tab.expedientes"] = "Projects",
        ["op.titulo"] = "Options",
        ["op.intro"] = "Everything below is optional. With nothing ticked, Solvivan does the basics: create the project folder from the template and fill in the placeholders.",
        ["op.grupo.general"] = "Templates folder",
        ["op.plantillas.d"] = "Where the templates live. By default, the “Plantillas” folder next to the program. It can be a shared folder, e.g. on the NAS, so several people use the same ones. When changed, if the new folder is empty, Solvivan offers to move the existing ones there.",
        ["op.plantillas.elige"] = "Folder where the templates live",
        ["op.plantillas.mover"] = "The new folder is empty. Move the {0} current templates there?\n\n{1}",
        ["op.grupo.documentos"] = "Documents",
        ["op.grupo.seguimiento"] = "Tracking",
        ["op.grupo.compartir"] = "Sharing",
        ["op.grupo.pequenas"] = "Details",
        ["op.formato"] = "Formatted placeholders",
        ["op.formato.d"] = "Where: inside the documents and in the tree names; the Placeholders… window of each template lists the formats. {{Fecha:long}} → “September 8, 2026”, {{Fecha:short}}, {{Entidad:upper}}, {{Nombre:title}}, {{Importe:money}} or any date format such as {{Fecha:dd/MM/yyyy}}. In folder and file names, where Windows forbids “:”, use a comma: “Report {Entidad,upper}.docx”.",
        ["op.tipos"] = "Field types and conditional documents",
        ["op.tipos.d"] = "Where: the Type and Options columns of the fields table, in Templates; the Create form changes with the type. In plantilla.json a field can have \"tipo\": \"fecha\", \"opciones\" (with its list), \"sino\", \"importe\" or \"numero\". A file or folder named “{if Procedure=simplified} PCAP.dotx” is only copied when the condition holds; “{unless Field=Value}” the other way round, and “{if Urgent}” when a yes/no field is ticked.",
        ["op.calculados"] = "Calculated fields",
        ["op.calculados.d"] = "Where: the Formula column of the fields table, in Templates; in Create the field shows calculated and read-only. A field with \"formula\" in plantilla.json fills itself in and cannot be edited: \"PBL * Anios\", \"round(PBL * 1.21, 2)\", \"if(Procedimiento = simplificado, PBL * 0.5, PBL)\". Functions: round, min, max, abs, if, empty, concat. Handy for multiple amounts such as PBL, VEC, VAT and total.",
        ["calculado"] = "calculated",
        ["formula.fallo"] = "Formula: {0}",
        ["op.indice"] = "Project index",
        ["op.indice.d"] = "Where: automatic on creation. Leaves a LEEME.md at the root of each project with the data entered and the list of documents.",
        ["op.estado"] = "“Projects” section with the status of each one",
        ["op.estado.d"] = "Where: adds “Projects” to the header, next to Create and Templates. Lists the projects of each template and compares their contents with the template tree: which documents are missing and which folders are still empty.",
        ["op.archivar"] = "“Archive” button",
        ["op.archivar.d"] = "Where: a button in the Projects section. Moves a finished project to the archive folder, inside a subfolder named after the year.",
        ["op.archivar.carpeta"] = "Archive folder",
        ["op.obsidian"] = "Obsidian note per project",
        ["op.obsidian.d"] = "Where: automatic on creation. On creation, writes a Markdown note with the fields and a link to the folder, in the vault folder you choose.",
        ["op.obsidian.carpeta"] = "Notes folder",
        ["op.exportar"] = "Export and import templates",
        ["op.exportar.d"] = "Where: Export… and Import… buttons in Templates. Buttons to save a template as a single .solvivan file and to load one you received.",
        ["op.concurrente"] = "Concurrent editing warning",
        ["op.concurrente.d"] = "Where: when pressing Save changes in Templates. If plantilla.json changed on disk since you opened it, e.g. someone else on the shared folder, warns before overwriting.",
        ["op.masiva"] = "Bulk creation from CSV",
        ["op.masiva.d"] = "Where: the Bulk create… button in Create. A button that creates one project per row of a CSV whose first row holds the field ids. An optional “Numero” column sets the number.",
        ["op.ventana"] = "Remember window size and position",
        ["op.ventana.d"] = "Opens as you closed it, maximized included.",
        ["op.atajos"] = "Keyboard shortcuts",
        ["op.atajos.d"] = "Ctrl+Enter creates the project, Ctrl+N clears the form, Ctrl+1, Ctrl+2 and Ctrl+3 switch sections, Ctrl+, opens Options.",
        ["op.validacion"] = "Pattern validation",
        ["op.validacion.d"] = "Where: the Pattern column of the fields table, in Templates; checked on creation. Each field may carry \"patron\" with a regular expression; if the value does not match, nothing is created. E.g. a Spanish NIF: ^[0-9]{8}[A-Z]$",
        ["op.explorador"] = "“New project here” in Explorer",
        ["op.explorador.d"] = "Adds an entry to the Windows folder context menu that opens Solvivan with that folder as destination. Current user only, no admin.",
        ["op.oscuro"] = "Dark mode",
        ["op.oscuro.d"] = "Dark palette for the whole application.",
        ["ex.completo"] = "Complete",
        ["ex.faltan"] = "{0} missing",
        ["ex.vacias"] = "{0} empty folders",
        ["ex.detalle.faltan"] = "Missing:",
        ["ex.detalle.vacias"] = "Empty folders:",
        ["ex.ninguno"] = "No projects in {0}",
        ["ex.abrir"] = "Open folder",
        ["ex.archivar"] = "Archive",
        ["ex.archivar.confirma"] = "Move “{0}” to {1}?",
        ["ex.archivado"] = "Archived in {0}",
        ["ex.modificado"] = "Modified",
        ["ex.estado"] = "Status",
        ["ex.nombre"] = "Project",
        ["masiva"] = "Bulk create from CSV…",
        ["masiva.elige"] = "Choose the CSV: first row with the field ids, optional Numero column",
        ["masiva.resultado"] = "{0} projects created, {1} with errors.",
        ["exportar"] = "Export…",
        ["importar"] = "Import .solvivan…",
        ["exportar.elige"] = "Save the template as",
        ["importar.elige"] = "Choose a .solvivan file",
        ["exportado"] = "Template exported to {0}",
        ["importada"] = "Imported “{0}”.",
        ["concurrente"] = "plantilla.json changed on disk since you opened it, maybe someone else. Overwrite with your changes?",
        ["validacion.fallo"] = "The field “{0}” does not have the expected format.",
        ["validacion.opcion"] = "The field “{0}” must be one of: {1}.",
        ["nota.escrita"] = "Note written: {0}",
        ["nota.fallo"] = "Could not write the note: {0}",
        ["omitidos"] = "{0} skipped by condition",
        ["explorador.texto"] = "New project here",
        ["explorador.fallo"] = "Could not change the Explorer menu: {0}",
        ["op.grupo.vivos"] = "Living projects",
        ["op.actualizar"] = "Update a project",
        ["op.actualizar.d"] = "Button in the Projects section: change the data and Solvivan refills the documents nobody has touched since creation, renames what changes name and saves the new data. Hand-edited documents are kept unless you tick them.",
        ["op.rellenar"] = "Fill a single document",
        ["op.rellenar.d"] = "Drop a Word file with placeholders on the project list, or use the button: it is copied into the selected project and filled with its data. For documents that arrive mid-project.",
        ["op.listas"] = "Lists and repeated blocks",
        ["op.listas.d"] = "Where: type “lista” in the fields table; in Create the field takes several lines. A field of type “lista” takes several lines, one per item (lots, courses…). In the document, whatever lies between {{#Lotes}} and {{/Lotes}} is repeated per line: {{.}} is the line, {{.1}} {{.2}} its columns separated by |, {{#}} the index. In a Word table the row is repeated.",
        ["op.previa"] = "Preview",
        ["op.previa.d"] = "Button in Create that fills one document of the template with what you typed and opens it read-only, without creating the folder.",
        ["op.fases"] = "Project phases",
        ["op.fases.d"] = "Where: the Phases row in Templates; the Phase column and Phase… button in Projects. The template defines its phases (Start | Specs | Board | Awarded). Projects shows each one's phase and a button changes it; the last phase closes the project.",
        ["op.plazos"] = "Deadline alerts",
        ["op.plazos.d"] = "Where: the Deadline column of the fields table; the Deadline column in Projects and a warning at startup. Date fields marked as “deadline” in the template alert you: on start-up, a notice with the projects due within the next days or overdue, and a Deadline column in Projects.",
        ["op.plazos.dias"] = "Days ahead",
        ["op.exportar.lista"] = "Export the project list",
        ["op.exportar.lista.d"] = "Button in Projects that saves a CSV with every project of every template, its data, phase, deadline and status. Opens in Excel.",
        ["op.actualizaciones"] = "Check for new versions on start-up",
        ["op.actualizaciones.d"] = "Solvivan reads a version.json file in a folder (e.g. on the NAS) or at a URL. If there is a newer version, it says so in the status bar and installs it in one click.",
        ["op.actualizaciones.url"] = "Folder or URL",
        ["op.buscar"] = "Search box",
        ["op.buscar.d"] = "A box to filter Recent and Projects by any text: name, number, entity, phase…",
        ["buscar"] = "Search…",
        ["previa"] = "Preview…",
        ["previa.elige"] = "Template document you want to see filled in",
        ["previa.ninguno"] = "The template has no Word, Excel, PowerPoint or text documents.",
        ["previa.hecha"] = "Preview opened read-only: {0}",
        ["plazos.banner"] = "{0} projects are due within {1} days or overdue. See them in Projects.",
        ["plazos.dias"] = "{0} days",
        ["plazos.vencido"] = "overdue by {0} days",
        ["plazos.hoy"] = "due today",
        ["ex.fase"] = "Phase",
        ["ex.plazo"] = "Deadline",
        ["ex.cambiar.fase"] = "Phase…",
        ["ex.fase.elige"] = "Phase of “{0}”",
        ["ex.fase.sin"] = "The template “{0}” defines no phases. Set them in the Templates section, separated by bars.",
        ["ex.actualizar"] = "Update…",
        ["ex.rellenar"] = "Fill document…",
        ["ex.rellenar.elige"] = "Documents with placeholders to copy into the project and fill with its data",
        ["ex.rellenado"] = "Filled: {0}",
        ["ex.exportar"] = "Export CSV…",
        ["ex.exportado"] = "{0} projects exported to {1}",
        ["ex.sin.marcador"] = "This project has no Solvivan marker: it was created before this version or by hand.",
        ["act.titulo"] = "Update “{0}”",
        ["act.intro"] = "Change the data. Below, the documents that will be regenerated with the new data: by default, those nobody has touched since creation. Hand-edited ones stay as they are unless you tick them.",
        ["act.col.regenerar"] = "Regenerate",
        ["act.col.fichero"] = "Document",
        ["act.col.nuevo"] = "New name",
        ["act.col.estado"] = "Status",
        ["act.renombrar"] = "Rename the project folder to “{0}”",
        ["act.mismo.nombre"] = "the folder name does not change",
        ["act.aplicar"] = "Apply",
        ["act.hecho"] = "Updated {0}: {1} documents regenerated, {2} renamed.",
        ["act.editado.aviso"] = "“editado”: differs from what Solvivan generated; tick it to overwrite. “nuevo”: did not exist and will be created.",
        ["version.nueva"] = "New version available: {0}. Click here to install it.",
        ["version.instalando"] = "Installing version {0}. Solvivan will close.",
        ["pl.fases"] = "Phases",
        ["pl.fases.ayuda"] = "Separated by bars: Start | Specs | Board | Awarded. The last one closes the project.",
        ["pl.campo.plazo"] = "Deadline",
        ["pl.campo.anadir"] = "Add field",
        ["pl.campo.quitar"] = "Remove field",
        ["ayuda.titulo"] = "How Solvivan works",
        ["col.id"] = "Id: the field's short name, no spaces or accents. It is what goes between braces in documents and names: {{Id}} and {Id}.",
        ["col.etiqueta"] = "Label: what you read in the Create form. May have spaces and accents.",
        ["col.tipo"] = "Type: texto (default), fecha (calendar), opciones (closed list), sino (checkbox), importe (money) or numero. Needs the “Field types” option.",
        ["col.opciones"] = "Only for the “opciones” type: the list values separated by bars, e.g. Madrid | Burgos.",
        ["col.oblig"] = "Required: nothing is created without it.",
        ["col.hist"] = "History: remembers what you typed before and suggests it.",
        ["col.defecto"] = "Default value: what the field shows prefilled.",
        ["col.patron"] = "Pattern: regular expression the value must match, e.g. ^[0-9]{8}[A-Z]$ for a Spanish NIF. Needs the “Validation” option.",
        ["col.formula"] = "Formula: if filled, the field is computed from others, e.g. PBL * Anios. Needs the “Calculated fields” option. The Placeholders… window lists the functions.",
        ["ayuda.texto"] =
            "# What it does\n" +
            "Solvivan creates a new folder from a template: it copies its folder-and-document " +
            "tree, names the folder after a pattern and fills the {{Field}} placeholders inside " +
            "Word, Excel and PowerPoint documents with what you type in the form.\n\n" +
            "# Create\n" +
            "- Pick the template and fill in the fields. Those marked * are required.\n" +
            "- The number is proposed by looking at the destination folder: with " +
            "category 26 and projects 26.01 and 26.02, it proposes 26.03. You can change it.\n" +
            "- “Will create” shows the folder name live as you type.\n" +
            "- Create makes the folder, copies and fills, and opens it if the box is ticked. " +
            "Each project is logged in Recent; double-click opens its folder.\n\n" +
            "# Templates\n" +
            "- A template is a folder inside Plantillas with a plantilla.json file and an " +
            "Arbol folder. The tree is what gets copied to each project.\n" +
            "- Name, description, destination (where projects are created), category (the " +
            "series number: 26 → 26.01, 26.02…; empty for no numbering) and the folder name " +
            "pattern, e.g. {Numero} {Entidad} - {Nombre}.\n" +
            "- Fields: one row per piece of data. “Add field” (or the empty last row, on " +
            "Windows) adds one; “Remove field” deletes the selected one. Hover each column " +
            "header to see what it means.\n" +
            "- Folders and documents: the tree. Select where and use New folder, Add " +
            "documents… or Remove. Select “Arbol (root)” or click on empty space to create " +
            "at the top level. Double-click opens a document for editing.\n" +
            "- Save changes writes plantilla.json. New creates an empty template; Import " +
            "from Post Haste converts a .pht folder; Delete sends it to the Recycle Bin.\n\n" +
            "# Placeholders\n" +
            "- In folder and file names of the tree: {Field}, single braces. Example: " +
            "Report {Entidad}.docx.\n" +
            "- Inside documents: {{Field}}, double braces. Example: Agreement with {{Entidad}}. " +
            "Type them in one go; Solvivan finds them even if Word splits them internally.\n" +
            "- Always available: {{Numero}}, {{Fecha}}, {{Año}}, {{Usuario}} and {{Plantilla}}. " +
            "Accents and case do not matter.\n" +
            "- The Placeholders… window lists all of them for the template and copies them " +
            "to the clipboard.\n" +
            "- A placeholder without a value is left as is, with a notice in the status bar.\n\n" +
            "# Options\n" +
            "Everything beyond the basics is off by default and switched on with checkboxes " +
            "in ⋯ › Options; each one explains itself. Most useful for documents: Formatted " +
            "placeholders ({{Fecha:long}}, {{Importe:money}}, {{Importe:words}}), Field types " +
            "(calendar dates, lists, amounts, and files copied only when a condition holds) " +
            "and Calculated fields (a field with a formula, such as VEC from the annual amount).\n\n" +
            "\n# Live projects\n" +
            "Options to follow a project after creating it, in the Projects section:\n" +
            "- Update project: change the data of an existing project and regenerate the " +
            "documents you have not touched; hand-edited ones are kept and pointed out. It " +
            "can rename the folder.\n" +
            "- Fill a loose document: drag a Word, Excel or text file onto the project (or " +
            "use the button) and it gets filled with its data.\n" +
            "- Lists and repeated blocks: a list field takes one line per item; in the " +
            "document, {{#Lotes}} … {{/Lotes}} repeats the table row or paragraph per item, " +
            "with {{.}} the item, {{.1}} {{.2}} its parts split by | and {{#}} the running number.\n" +
            "- Preview: before creating, shows the resulting tree with names already substituted.\n" +
            "- Phases: the template defines phases (Start | Specs | Board | Awarded) and " +
            "each project moves along with the Phase… button; the last one closes it.\n" +
            "- Deadline warnings: a date field flagged as deadline shows in the Deadline " +
            "column, and on startup you are warned about those due within the chosen days " +
            "or already past.\n" +
            "- Export list: the project list to CSV for Excel.\n" +
            "- Search: filters Projects and Recent by what you type, looking into each " +
            "project's data too.\n" +
            "- Check for new versions: on startup reads version.json in the given folder or " +
            "URL; if there is a newer version, a link in the status bar installs it.\n" +
            "# Solvivan Pro\n" +
            "The basics are free: sample templates, up to two templates of your own and " +
            "unlimited projects. Solvivan Pro, one payment and a license forever, removes the " +
            "template limit and unlocks the options marked “Pro” in Options. Activate it in " +
            "⋯ › Activate Solvivan Pro with the purchase email and the code you received; it " +
            "works on several computers at a time and, when you change computers, you just " +
            "activate there again.\n\n" +
            "# Where things are\n" +
            "- Templates: the Plantillas folder next to Solvivan.exe. Changeable in config.json.\n" +
            "- Project log: registro.csv next to the program; it feeds Recent. Delete or edit it to clean it.\n" +
            "- Settings and options: config.json next to the program. Copying the whole folder " +
            "to another computer takes everything along.\n" +
            "- History of what you typed in fields: in your Windows profile, " +
            "AppData\\Roaming\\Solvivan.\n\n" +
            "# Command line\n" +
            "Solvivan.exe --listar lists the templates. Solvivan.exe --plantilla Convenio --campo " +
            "Entidad=TALDALIO --campo \"Nombre=Master agreement\" creates a project without opening " +
            "the window; add --sin-abrir so it does not open the folder. Useful for scripts and " +
            "bulk creation. Solvivan.exe --actualizar PATH --campo Id=Value updates an existing " +
            "project, and --rellenar FILE --expediente PATH fills a loose document.",
        ["marcas"] = "Placeholders…",
        ["marcas.titulo"] = "Placeholders of “{0}”",
        ["marcas.marca"] = "Placeholder",
        ["marcas.que"] = "What it puts",
        ["marcas.g.campos"] = "Fields of this template (inside documents)",
        ["marcas.g.fijas"] = "Always available",
        ["marcas.g.nombres"] = "In folder and file names",
        ["marcas.g.funciones"] = "In a field's Formula column",
        ["marcas.numero"] = "the project number, 26.01",
        ["marcas.nombres.simple"] = "single braces: the field value in the name",
        ["marcas.nombres.formato"] = "comma instead of colon, which Windows forbids",
        ["marcas.nombres.si"] = "copied only if the field has that value",
        ["marcas.nombres.no"] = "copied only if the field does NOT have that value",
        ["marcas.f.aritmetica"] = "add, subtract, multiply, divide, parentheses; field ids without braces",
        ["marcas.f.redondear"] = "rounds to n decimals",
        ["marcas.f.si"] = "a if the condition holds, else b; compare with = <> < <= > >=",
        ["marcas.f.minmax"] = "smallest, largest, absolute value",
        ["marcas.f.unir"] = "joins texts and numbers; texts in single quotes",
        ["marcas.f.texto"] = "upper, lower, length, is empty",
        ["marcas.pista"] = "Double-click or “Copy” puts the placeholder on the clipboard; paste it into Word or into the formula.",
        ["marcas.copiar"] = "Copy",
        ["marcas.copiada"] = "Copied: {0}",
        ["cerrar"] = "Close",
        ["version.titulo"] = "New Solvivan version",
        ["version.texto"] = "A new version is available: {0}. You have {1}.\n\nIt downloads and installs in a moment; Solvivan will close and reopen by itself. Your templates, projects and settings are untouched.",
        ["version.instalar"] = "Install and restart",
        ["version.luego"] = "Later",
        ["version.luego.d"] = "You will be asked again next time you open Solvivan. Meanwhile, the link at the bottom installs it whenever you want.",
        ["version.omitir"] = "Skip this version",
        ["version.omitir.d"] = "Do not ask again about {0}; you will be told about later ones.",
        ["version.descargar"] = "Download the new version",
        ["version.descargar.d"] = "Opens the producto.example downloads page; install it the same way as the first time.",
        ["crear.existe"] = "A project with that name already exists:\n{0}",
        ["crear.vacio"] = "The project name comes out empty. Check the pattern and the fields.",
        ["crear.sindestino"] = "The destination folder does not exist:\n{0}",
        ["existe.titulo"] = "The folder already exists",
        ["existe.texto"] = "This already exists:\n{0}\n\nWhat shall we do?",
        ["existe.completar"] = "Complete what is missing",
        ["existe.completar.d"] = "Adds the template folders and documents that are not there. What already exists is left alone. The project data is updated with this form.",
        ["existe.sobrescribir"] = "Replace the template documents",
        ["existe.sobrescribir.d"] = "Copies and fills the documents that come from the template again, losing any edits made to them. Files that are not from the template are kept.",
        ["existe.otro"] = "Create another folder",
        ["existe.otro.d"] = "Creates a new folder with “(2)”, “(3)”… at the end of the name and leaves the existing one as it is.",
        ["creado.conservados"] = "{0} already existed and were kept.",
        ["creado.sustituidos"] = "{0} replaced.",
        ["menu.licencia"] = "Activate Solvivan Pro…",
        ["menu.licencia.activa"] = "License (Solvivan Pro active)…",
        ["lic.titulo"] = "Solvivan Pro",
        ["lic.intro"] = "One payment, forever: unlocks every Pro option and unlimited templates. Enter the email you bought with and the code you received there.",
        ["lic.email"] = "Purchase email",
        ["lic.codigo"] = "License code",
        ["lic.activar"] = "Activate",
        ["lic.comprar"] = "Buy a license…",
        ["lic.recuperar"] = "I lost my code: email it to me again",
        ["lic.conectando"] = "Checking the license…",
        ["lic.ok"] = "Solvivan Pro is now active on this computer. You can tick the Pro options in ⋯ › Options.",
        ["lic.activada"] = "Solvivan Pro is active on this computer.",
        ["lic.activada.desde"] = "Activated on {0} with the email {1}.",
        ["lic.equipo"] = "This computer: {0}",
        ["lic.equipos"] = "One license works on up to {0} computers at a time. If you change computers, activate there with the same email and code; computers unused for months are released automatically.",
        ["lic.liberar"] = "Release this computer",
        ["lic.liberar.confirmar"] = "Release the license on this computer? Pro options will switch off here and you can activate it on another computer.",
        ["lic.liberada"] = "License released on this computer.",
        ["lic.err.formato"] = "Something is missing: the email and the full code, MOLD-XXXXX-XXXXX-XXXXX-XXXXX.",
        ["lic.err.red"] = "Cannot reach the license server. Check your internet connection and try again.",
        ["lic.err.no_existe"] = "That code does not exist. Check that it is complete and copied correctly.",
        ["lic.err.email"] = "The email does not match the purchase for that code.",
        ["lic.err.revocada"] = "That license was cancelled (for example after a refund). If you think this is a mistake, write to us.",
        ["lic.err.liberada"] = "This computer was released from elsewhere. Activate again to use it here.",
        ["lic.err.sin_equipos"] = "That license is already active on {0} computers. Release one of them (⋯ › License › Release this computer) or write to us.",
        ["lic.err.firma"] = "The server returned a license that is not valid for this computer. Try again or write to us.",
        ["lic.err.servidor"] = "The license server answered with an error.",
        ["op.pro.aviso"] = "Options marked “Pro” need Solvivan Pro: one payment, a license forever. The basics are free with unlimited projects.",
        ["op.pro.activar"] = "Activate Solvivan Pro…",
        ["pro.etiqueta"] = "Pro",
        ["pro.limite.titulo"] = "Templates in the free version",
        ["pro.limite"] = "The free version allows {0} templates of your own (samples do not count) and unlimited projects. With Solvivan Pro you create as many templates as you want and unlock the Pro options.\n\nActivate Solvivan Pro now?",
        ["pro.recordatorio"] = "Solvivan does more: formatted placeholders, calculated fields, phases and deadlines, project updates… Solvivan Pro, one payment, forever.",
        ["pro.ver"] = "See",
        ["pro.luego"] = "Later",
    };

    /// <summary>
    /// Traduce una clave; si falta, se devuelve la clave misma.
    /// </summary>
    public static string T(string clave)
    {
        // Any value other than "en" selects the Spanish table. There is no fallback between
        // tables, so each key must exist in both to appear in both languages.
        var tabla = Actual == "en" ? En : Es;
        // A missing key comes back unchanged rather than throwing. T("pl.nuevo"), say, would show
        // the literal "pl.nuevo" on screen, which makes a wrong or untranslated key visible
        // instead of crashing the form.
        return tabla.TryGetValue(clave, out var v) ? v : clave;
    }

    /// <summary>
    /// Fills the numbered items of the looked-up text with args. Inside it, the call T(clave) with
    /// a single string resolves to the one-argument overload, because the normal form beats the
    /// expanded params form. It therefore does not call itself. The lookup rules are the same:
    /// choice by Actual, and the key itself when missing.
    /// </summary>
    public static string T(string clave, params object[] args)
    {
        // On a FormatException the unformatted text is returned, so the user still sees the
        // message with its {0} markers instead of an error. That happens when the text asks for
        // more arguments than were passed. For example, "creado" uses {0} to {3}, so passing three
        // values makes {3} out of range. It also happens when the text holds a single-brace marker
        // such as {Edicion}, whose index is not a number. When formatting succeeds, doubled braces
        // collapse: "{{Campo}}" comes out as "{Campo}".
        try { return string.Format(T(clave), args); }
        catch (FormatException) { return T(clave); }
    }
}
