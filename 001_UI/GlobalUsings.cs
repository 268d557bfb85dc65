// Usos globais do projeto: muitos arquivos usam List, Dictionary, HashSet e LINQ sem a linha de using.
// (Os usos implícitos completos do SDK fariam Timer e HttpClient colidirem com os do Godot.)
global using System;
global using System.Collections.Generic;
global using System.Linq;
