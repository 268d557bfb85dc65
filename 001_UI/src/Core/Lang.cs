using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Godot;

namespace EvneVik.Core;

/// <summary>
/// Idioma da interface. O texto fica em portugues direto no codigo e cada
/// string ja e a propria chave de traducao: os outros idiomas vem de
/// data/i18n/{idioma}.json e chegam ao Godot por um Translation proprio.
/// No portugues o texto so ganha os acentos que faltarem.
/// </summary>
public static partial class Lang
{
    public const string Quebra = "\n";

    static string idioma = "pt";
    static readonly Dictionary<string, Dictionary<string, string>> dicionarios = new();

    // Cache texto pt -> texto exibido no idioma atual; limpo ao trocar de idioma.
    static readonly Dictionary<string, string> cache = new();
    static readonly Regex numeros = new(@"(?<![#\w])\d+(?:[.,]\d+)*",
        RegexOptions.Compiled);

    public static event System.Action Changed;

    public static readonly (string Codigo, string Nome)[] Languages =
    {
        ("pt", "Português"), ("en", "English"), ("es", "Español"),
    };

    /// <summary>Textos sem traducao no idioma atual, anotados quando
    /// <see cref="AnotarFaltas"/> estiver ligado.</summary>
    public static readonly SortedSet<string> Faltaram = new(StringComparer.Ordinal);
    public static bool AnotarFaltas;

    public static string Language
    {
        get => idioma;
        private set => idioma = value;
    }

    public static bool IsEnglish => Language == "en";
    public static bool EhPortugues => Language == "pt";

    static bool Suportado(string code)
    {
        foreach ((string Codigo, string Nome) in Languages)
            if (Codigo == code)
                return true;

        return false;
    }

    /// <summary>
    /// Unlike SetLanguage, this leaves the cache, the TranslationServer locale and Changed
    /// untouched. An unknown saved value becomes "pt".
    /// </summary>
    public static void Load(ConfigFile cfg)
    {
        string escolhido = (string)cfg.GetValue("language", "ui", Language);
        Language = Suportado(escolhido) ? escolhido : "pt";
    }

    public static void Save(ConfigFile cfg) =>
        cfg.SetValue("language", "ui", Language);

    /// <summary>Troca o idioma na hora: limpa o cache, ajusta o TranslationServer
    /// e avisa quem ouve <see cref="Changed"/> pra refazer os textos.</summary>
    public static void SetLanguage(string code)
    {
        // An unsupported code falls back to Portuguese instead of failing.
        if (!Suportado(code))
            code = "pt";

        // Setting the same language again neither clears the cache nor raises Changed.
        if (code == Language)
            return;

        Language = code;
        // The cache is cleared before listeners run, so texts rebuilt in Changed are looked up in
        // the new language.
        cache.Clear();

        TranslationServer.SetLocale(code);
        Changed?.Invoke();
    }

    /// <summary>Chamado uma vez no startup: carrega os .json de data/i18n e
    /// registra um Translation por idioma no TranslationServer do Godot.</summary>
    public static void Install()
    {
        foreach ((string codigo, string _) in Languages)
        {
            // Portuguese has no dictionary, but it still gets a Translation below, so accents also
            // apply to text Godot translates itself.
            if (codigo != "pt")
                CarregarIdioma(codigo);

            // Each Translation calls T, which uses the current Language rather than this Locale.
            TranslationServer.AddTranslation(new JsonTranslation { Locale = codigo });
        }

        // Runs after every Translation has been added, applying the language read by Load.
        TranslationServer.SetLocale(Language);
    }

    /// <summary>Le <c>data/i18n/{code}.json</c> (uma chave pt -> texto no idioma).
    /// Valores que nao sao string sao ignorados; sem o arquivo o idioma fica
    /// em portugues.</summary>
    static void CarregarIdioma(string code)
    {
        Dictionary<string, string> map = new();
        // The map is registered before the file is read. A missing or unparsable file therefore
        // leaves an empty dictionary, and T returns the Portuguese text and records every miss.
        dicionarios[code] = map;

        string path = $"res://data/i18n/{code}.json";

        if (!Godot.FileAccess.FileExists(path))
        {
            Log.Info($"i18n: sem {code}.json - a interface fica em portugues nesse idioma");
            return;
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(Godot.FileAccess.GetFileAsString(path));

            foreach (JsonProperty prop in doc.RootElement.EnumerateObject())
                if (prop.Value.ValueKind == JsonValueKind.String)
                    map[prop.Name] = prop.Value.GetString();
        }
        catch (System.Exception e)
        {
            Log.Warn($"{code}.json invalido: {e.Message}");
        }
    }

    /// <summary>Traduz um texto fixo da interface. Em portugues so acentua; nos
    /// outros idiomas procura a frase inteira e, se nao achar, a frase com os
    /// numeros trocados por "#". O resultado fica no cache.</summary>
    public static string T(string pt)
    {
        // Null and empty come back unchanged and are never cached.
        if (string.IsNullOrEmpty(pt))
            return pt;

        if (cache.TryGetValue(pt, out string cached))
            return cached;

        // frase com numeros e sem traducao propria: traduz o modelo com "#"
        // e devolve os numeros no lugar.
        if (pt.IndexOf('#') < 0 && Mascarar(pt, out string miolo, out var num)
            && (EhPortugues
                || !dicionarios.TryGetValue(Language, out var mapa)
                || !mapa.ContainsKey(pt)))
            return Desmascarar(T(miolo), num);

        // Reached only when the text has no free-standing number, already contains '#', or
        // (outside Portuguese) has its own full-sentence entry. Masked templates come back here
        // through the recursive call, and because they contain '#' they skip the masking branch
        // above, which is what ends the recursion. In Portuguese this means the cache holds "Nivel
        // #" once instead of one entry per number.
        if (EhPortugues)
        {
            // no portugues o texto do codigo pode estar sem acento: corrige aqui.
            string n = Acentuar(pt);
            // The whole cache is dropped at the limit rather than trimmed, which keeps memory
            // bounded when texts vary.
            if (cache.Count > 8000) cache.Clear();
            return cache[pt] = n;
        }

        if (!dicionarios.TryGetValue(Language, out var map))
            return pt;

        string saida = pt;

        if (map.TryGetValue(pt, out string inteiro))
            saida = inteiro;
        else
        {
            // mesma frase com os numeros trocados por "#": o modelo traduzido
            // recebe os numeros de volta na ordem em que apareceram.
            List<string> guardados = new();
            // The lookbehind skips digits that follow '#' or a word character, close to the rule
            // Mascarar uses. Example: "Custa 1.500 em 2 dias" gives "Custa # em # dias" with
            // ["1.500", "2"].
            string mascara = numeros.Replace(pt, m =>
            {
                guardados.Add(m.Value);
                return "#";
            });

            if (guardados.Count > 0 && map.TryGetValue(mascara, out string modelo))
            {
                int usados = 0;
                // A template with more '#' than stored numbers keeps the extra '#' literally. A
                // template with fewer drops the leftover numbers.
                saida = Regex.Replace(modelo, "#",
                    _ => usados < guardados.Count ? guardados[usados++] : "#");
            }
        }

        // A translation identical to the Portuguese text is also recorded as missing.
        if (saida == pt)
            AnotarFalta(pt);

        if (cache.Count > 8000)
            cache.Clear();

        // Untranslated text is cached too, so a miss is looked up and recorded only once per
        // language.
        return cache[pt] = saida;
    }

    /// <summary>Troca cada numero solto da frase (inteiro ou com casas decimais)
    /// por "#" e guarda os numeros na ordem. Falso se nao houver nenhum.</summary>
    static bool Mascarar(string pt, out string mascara, out List<string> guardados)
    {
        mascara = null;
        guardados = null;

        int i = 0;
        // Fast path: text with no ASCII digit returns false before any StringBuilder is made.
        while (i < pt.Length && !char.IsAsciiDigit(pt[i]))
            i++;

        if (i == pt.Length)
            return false;

        StringBuilder mascarada = new(pt.Length);
        mascarada.Append(pt, 0, i);

        while (i < pt.Length)
        {
            char c = pt[i];

            // A digit right after a letter, digit, '_' or '#' is copied as is, so "Lv2" and "#3"
            // keep their numbers. Each later digit of "Lv23" is also preceded by a letter or
            // digit, so it stays too.
            if (!char.IsAsciiDigit(c) ||
                (i > 0 && (char.IsLetterOrDigit(pt[i - 1]) || pt[i - 1] == '_' || pt[i - 1] == '#')))
            {
                mascarada.Append(c);
                i++;
                continue;
            }

            // numero inteiro com casas decimais
            int fim = i;
            while (fim < pt.Length && char.IsAsciiDigit(pt[fim]))
                fim++;

            // A '.' or ',' only joins the number when a digit follows it. "1.000,50" is one
            // number; in "5." the dot stays outside as text.
            while (fim + 1 < pt.Length && (pt[fim] == '.' || pt[fim] == ',') && char.IsAsciiDigit(pt[fim + 1]))
            {
                fim++;
                while (fim < pt.Length && char.IsAsciiDigit(pt[fim]))
                    fim++;
            }

            (guardados ??= new()).Add(pt.Substring(i, fim - i));
            mascarada.Append('#');

            i = fim;
        }

        // Digits were found, but every one was glued to a word, as in "Lv2", so there is nothing
        // to mask.
        if (guardados == null)
            return false;

        mascara = mascarada.ToString();
        return true;
    }

    /// <summary>Inverso de <see cref="Mascarar"/>: troca cada "#" pelo numero
    /// guardado, na ordem.</summary>
    static string Desmascarar(string modelo, List<string> guardados)
    {
        StringBuilder restaurada = new(modelo.Length + 16);
        int proximo = 0;

        foreach (char c in modelo)
        {
            // Same rule as T: '#' beyond the stored numbers stays literal, and unused numbers are
            // dropped.
            if (c == '#' && proximo < guardados.Count)
                restaurada.Append(guardados[proximo++]);
            else
                restaurada.Append(c);
        }

        return restaurada.ToString();
    }

    static void AnotarFalta(string pt)
    {
        if (!AnotarFaltas)
            return;

        lock (Faltaram)
            Faltaram.Add(pt);
    }

    /// <summary>Traduz um formato pt e aplica <see cref="string.Format(string, object[])"/>;
    /// se o formato traduzido estiver quebrado, usa o original.</summary>
    public static string F(string ptFormat, params object[] args)
    {
        // In Portuguese the format goes through T, so placeholder digits are masked too: "Nivel
        // {0}" becomes "Nivel {#}", is accented to "Nível {#}", and the 0 is put back as "Nível
        // {0}". Other languages look up the exact format with no number masking and no cache.
        string fmt = EhPortugues ? T(ptFormat) : ptFormat;

        if (!EhPortugues)
        {
            if (dicionarios.TryGetValue(Language, out var map) && map.TryGetValue(ptFormat, out string hit))
                fmt = hit;
            else
                AnotarFalta(ptFormat);
        }

        try
        {
            return string.Format(fmt, args);
        }
        catch (System.FormatException) // traducao com marcador errado
        {
            // The fallback uses the raw Portuguese format, unaccented. If that format is itself
            // malformed, the FormatException propagates to the caller.
            return string.Format(ptFormat, args);
        }
    }

    /// <summary>Palavra sem acento -> palavra acentuada, usada pra corrigir o
    /// texto em portugues palavra por palavra.</summary>
    static readonly Dictionary<string, string> acentos = LerTabela(@"
cla=clã condicoes=condições calaboucos=calabouços dirigivel=dirigível combinacoes=combinações combinacao=combinação triangulo=triângulo analogico=analógico ofereca=ofereça propos=propôs circulo=círculo circulos=círculos areas=áreas administracao=administração antivirus=antivírus sensacao=sensação evolucao=evolução navegacao=navegação calabouco=calabouço paraiso=paraíso agencia=agência anuncio=anúncio anuncios=anúncios
milhao=milhão milhoes=milhões bilhao=bilhão bilhoes=bilhões conexoes=conexões conexao=conexão analise=análise
doacao=doação doacoes=doações cartao=cartão credito=crédito comercio=comércio gratis=grátis capitulo=capítulo capitulos=capítulos voce=você voces=vocês nao=não sao=são ja=já so=só ate=até ha=há sera=será serao=serão tambem=também entao=então
daltonicos=daltônicos apos=após atras=atrás alem=além porem=porém ninguem=ninguém alguem=alguém tres=três mes=mês
nivel=nível cacando=caçando niveis=níveis proximo=próximo proxima=próxima proximos=próximos ultimo=último ultima=última ultimos=últimos
numero=número numeros=números pagina=página paginas=páginas codigo=código invalido=inválido invalida=inválida
invalidos=inválidos valido=válido agua=água area=área util=útil facil=fácil dificil=difícil rapido=rápido rapida=rápida
publica=pública publico=público historia=história memoria=memória armazem=armazém titulo=título titulos=títulos
maximo=máximo maxima=máxima minimo=mínimo minimos=mínimos minima=mínima video=vídeo audio=áudio musica=música musicas=músicas amanha=amanhã
basicas=básicas basica=básica basico=básico basicos=básicos automatico=automático automatica=automática
possivel=possível impossivel=impossível disponivel=disponível disponiveis=disponíveis usuario=usuário
podio=pódio construcoes=construções arvores=árvores lider=líder lideranca=liderança chao=chão medio=médio media=média proprio=próprio propria=própria preco=preço precos=preços
icone=ícone icones=ícones grafico=gráfico graficos=gráficos grafica=gráfica padrao=padrão critico=crítico
precisao=precisão sessao=sessão versao=versão posicao=posição direcao=direção acao=ação acoes=ações diario=diário
concluida=concluída concluidas=concluídas concluido=concluído sequencia=sequência informacoes=informações
informacao=informação expulsao=expulsão distancia=distância regeneracao=regeneração pocao=poção pocoes=poções
petalas=pétalas nevoa=névoa relampago=relâmpago trovao=trovão unico=único unica=única cenario=cenário forca=força
homunculo=homúnculo missao=missão missoes=missões selecao=seleção opcoes=opções opcao=opção
configuracoes=configurações configuracao=configuração traducao=tradução inventario=inventário experiencia=experiência
aritmetica=aritmética bencao=bênção botao=botão botoes=botões colecao=coleção comparacao=comparação conexao=conexão
conexoes=conexões criacao=criação descricao=descrição destinatario=destinatário dilatacao=dilatação elastico=elástico
emocoes=emoções mercenario=mercenário municao=munição novico=noviço numerico=numérico permissao=permissão
requisicoes=requisições resolucao=resolução ressurreicao=ressurreição restricao=restrição templario=templário
cinematico=cinemático vao=vão agil=ágil inteligencia=inteligência raca=raça varios=vários varias=várias
necessario=necessário necessaria=necessária obrigatorio=obrigatório horario=horário periodo=período atencao=atenção
saude=saúde deposito=depósito mao=mão maos=mãos heroi=herói magico=mágico magica=mágica fisico=físico fisica=física
maldicao=maldição protecao=proteção animacao=animação animacoes=animações iluminacao=iluminação saturacao=saturação
transicao=transição conteudo=conteúdo portugues=português ingles=inglês inicio=início atualizacao=atualização
localizacao=localização notificacao=notificação notificacoes=notificações negociacao=negociação confirmacao=confirmação
operacao=operação situacao=situação funcao=função funcoes=funções estatisticas=estatísticas alcancar=alcançar
comecar=começar comeca=começa ceu=céu trofeu=troféu chapeu=chapéu chapeus=chapéus bau=baú saida=saída familia=família
genero=gênero estatua=estátua mae=mãe irmao=irmão leilao=leilão ladrao=ladrão acolito=acólito sabio=sábio
visivel=visível visiveis=visíveis invisivel=invisível nivelar=nivelar parametro=parâmetro parametros=parâmetros
especial=especial especifico=específico musculo=músculo automaticamente=automaticamente rapidamente=rapidamente
sussurro=sussurro sussurrar=sussurrar ultrapassou=ultrapassou exibicao=exibição reducao=redução duracao=duração
recuperacao=recuperação evolucao=evolução alimentacao=alimentação intimidade=intimidade coracao=coração vitalicio=vitalício
tambem=também excluir=excluir voltara=voltará podera=poderá devera=deverá tera=terá estao=estão
pais=pais indisponivel=indisponível endereco=endereço servico=serviço servicos=serviços espaco=espaço
atencao=atenção caracteres=caracteres identificacao=identificação nao-identificado=não-identificado
fragil=frágil fraca=fraca otimo=ótimo otima=ótima pessimo=péssimo lento=lento maquina=máquina bonus=bônus
atraves=através catalogo=catálogo balcao=balcão pagamento=pagamento orcamento=orçamento cancelar=cancelar
acessorio=acessório acessorios=acessórios cabecalho=cabeçalho cacador=caçador cacadores=caçadores cacadora=caçadora diferenca=diferença
indice=índice necessarios=necessários necessarias=necessárias relogio=relógio peca=peça pecas=peças simbolos=símbolos simbolo=símbolo
ultrapassado=ultrapassado dificuldade=dificuldade possuido=possuído seguranca=segurança lancamento=lançamento criancas=crianças crianca=criança
saude=saúde conteudos=conteúdos maos=mãos orgao=órgão botao=botão sequencias=sequências emocao=emoção emocoes=emoções
// Project Ninja: palavras das nossas habilidades e sistemas
folego=fôlego copia=cópia exaustao=exaustão forcada=forçada forcado=forçado cristal=cristal espelhos=espelhos gelo=gelo
maximo=máximo minimo=mínimo velocidade=velocidade direcional=direcional celular=celular corrida=corrida critico=crítico critica=crítica
some=some sozinho=sozinho rapido=rápido devagar=devagar corpo=corpo chakra=chakra media=média sentado=sentado interrompe=interrompe depressa=depressa
// RenvaZo: palavras dos sistemas novos (presenca, colecoes, captcha, mercenario, busca de lojas...)
presenca=presença colecao=coleção colecoes=coleções verificacao=verificação ilustracao=ilustração estagio=estágio estagios=estágios
premio=prêmio premios=prêmios conjuracao=conjuração celula=célula celulas=células maiusculas=maiúsculas minusculas=minúsculas
demonio=demônio dragao=dragão falcao=falcão gaviao=gavião alianca=aliança aliancas=alianças cabeca=cabeça cabecas=cabeças
aleatorio=aleatório aleatoria=aleatória aleatorios=aleatórios aleatorias=aleatórias aparencia=aparência arvore=árvore camera=câmera
classica=clássica classico=clássico comeco=começo consumiveis=consumíveis consumivel=consumível cupula=cúpula destruido=destruído
diaria=diária expressao=expressão fabricacao=fabricação fumaca=fumaça heranca=herança instancia=instância instancias=instâncias
lampioes=lampiões ligacao=ligação manha=manhã mascara=máscara oculos=óculos paciencia=paciência parabens=parabéns
particula=partícula particulas=partículas previa=prévia promocao=promoção propoe=propõe proprios=próprios proprias=próprias
relatorio=relatório relatorios=relatórios resistencia=resistência rodizio=rodízio tecnicas=técnicas tecnica=técnica timido=tímido
tradicao=tradição aco=aço bonus=bônus forca=força unico=único unica=única inicio=início duracao=duração descricao=descrição
atencao=atenção funcao=função saida=saída vitoria=vitória espirito=espírito espiritos=espíritos magica=mágica magico=mágico
fisico=físico fisica=física periodo=período possiveis=possíveis uteis=úteis licenca=licença espaco=espaço espacos=espaços
restricao=restrição municao=munição experiencia=experiência raca=raça pontuacao=pontuação
tabua=tábua tabuas=tábuas reforcar=reforçar reforco=reforço reforcos=reforços ativacao=ativação runica=rúnica episodio=episódio
comecam=começam comecou=começou novicos=noviços classicos=clássicos classicas=clássicas arrastavel=arrastável balanco=balanço
bioquimico=bioquímico cancao=canção cancoes=canções comentario=comentário comentarios=comentários desmontaveis=desmontáveis
desmontavel=desmontável emergencia=emergência executavel=executável expansao=expansão faisca=faísca guardiao=guardião guardioes=guardiões
lanca=lança lancas=lanças legivel=legível mecanico=mecânico mecanica=mecânica permissoes=permissões proporcao=proporção realca=realça
restricoes=restrições runico=rúnico secao=seção secoes=seções sicario=sicário subtitulo=subtítulo tingivel=tingível
tingiveis=tingíveis traco=traço transparencia=transparência virgula=vírgula especie=espécie especies=espécies ruina=ruína ruinas=ruínas
herois=heróis trofeus=troféus cartao=cartão cartoes=cartões historico=histórico historicos=históricos eletrico=elétrico eletrica=elétrica
toxico=tóxico toxica=tóxica metodo=método metodos=métodos incrivel=incrível terrivel=terrível horrivel=horrível frequencia=frequência
importancia=importância tolerancia=tolerância reliquia=relíquia reliquias=relíquias lendario=lendário lendaria=lendária lendarios=lendários
epico=épico epica=épica epicos=épicos mitico=mítico mitica=mítica equipavel=equipável equipaveis=equipáveis refinavel=refinável
refinaveis=refináveis trocavel=trocável trocaveis=trocáveis estatistica=estatística ola=olá atualizacoes=atualizações instalacao=instalação
exclusao=exclusão rotacao=rotação suavizacao=suavização sincronizacao=sincronização renderizacao=renderização compressao=compressão
reflexao=reflexão reflexoes=reflexões padroes=padrões mercenarios=mercenários policia=polícia familias=famílias ultimas=últimas
unicos=únicos unicas=únicas rapidos=rápidos rapidas=rápidas faceis=fáceis dificeis=difíceis negocio=negócio negocios=negócios
pratica=prática praticas=práticas pratico=prático graficas=gráficas tecnico=técnico tecnicos=técnicos cronometro=cronômetro
calendario=calendário horarios=horários diarios=diários diarias=diárias vitorias=vitórias pontuacoes=pontuações premiacao=premiação
participacao=participação classificacao=classificação competicao=competição edicao=edição
investigacao=investigação manutencao=manutenção marcacao=marcação
album=álbum caido=caído tritao=tritão tentaculo=tentáculo pier=píer aguas=águas tunel=túnel bracos=braços faiscas=faíscas tao=tão
");

    static readonly Regex verboEsta = new(
        @"\b(?<pre>(?:[Nn]ao|[Jj]a|[Vv]oce|[Ss]ala|[Qq]ue|[Gg]uilda|[Ll]ista|[Jj]ogador|[Pp]ersonagem|[Pp]et|[Cc]arrinho|[Ii]tem|[Cc]onta|[Ss]ervidor|[Nn]ome)\s+)esta\b" +
        @"|\besta(?=\s+(?:cheia|cheio|em|online|offline|morto|morta|aberta|aberto|fechada|fechado|bloqueado|bloqueada|desativado|desativada|ativado|ativada|ocupado|ocupada|longe|pronto|pronta|vazio|vazia|com|sem|no|na|muito|acima|abaixo|perto|equipado|equipada|sendo)\b)",
        RegexOptions.Compiled);
    // "e" solto depois dessas palavras e o verbo ser: vira "é".
    static readonly Regex verboE = new(@"\b((?:[Jj]a|[Nn]ao|[Vv]oce|[Qq]ue|[Ii]sso|[Ii]sto|[Ee]le|[Ee]la|[Ss]o|[Aa]qui|[Oo]nde|[Qq]ual|[Qq]uem)\s+)e(?=\s)",
        RegexOptions.Compiled);

    // cada palavra da frase, pra procurar na tabela de acentos.
    static readonly Regex palavra = new(@"[A-Za-z][A-Za-z\-]*", RegexOptions.Compiled);

    static System.Collections.Generic.Dictionary<string, string> LerTabela(string entrada)
    {
        var d = new System.Collections.Generic.Dictionary<string, string>();
        // Splits on any whitespace, so the table is a flat list of word=word tokens. Tokens
        // without '=' or starting with '=' are skipped, and a repeated key keeps its last value.
        foreach (var linha in entrada.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries))
        {
            int i = linha.IndexOf('=');
            if (i > 0) d[linha.Substring(0, i)] = linha.Substring(i + 1);
        }
        return d;
    }

    static string Acentuar(string pt)
    {
        if (string.IsNullOrEmpty(pt))
            return pt;

        // "esta" so vira "está" nos contextos em que com certeza e verbo.
        pt = pt.Replace("Voltar a ", "Voltar à ").Replace("voltar a ", "voltar à ");
        pt = pt.Replace("Esta ao vivo", "Está ao vivo").Replace("esta ao vivo", "está ao vivo");
        // One match form keeps the subject word in front, the other keys on the following word.
        // "Voce esta" becomes "Voce está", and then the word pass makes it "Você está".
        pt = verboEsta.Replace(pt, m => m.Groups["pre"].Success
            ? m.Groups["pre"].Value + "está" : "está");
        // "e" becomes "é" only when whitespace follows, as in "Isso e bom" to "Isso é bom". The
        // word pass then still fixes "Ja" to "Já".
        pt = verboE.Replace(pt, m => m.Groups[1].Value + "é");

        return palavra.Replace(pt, m =>
        {
            string nosso = m.Value;
            // Lookup is lowercase. Entries that map to themselves leave the word untouched.
            if (!acentos.TryGetValue(nosso.ToLowerInvariant(), out string voce)
                || voce == nosso.ToLowerInvariant()) return nosso;

            // mantem a caixa: tudo maiusculo, so a primeira maiuscula ou minusculo.
            if (nosso.Length > 1 && nosso == nosso.ToUpperInvariant()) return voce.ToUpperInvariant();
            if (char.IsUpper(nosso[0])) return char.ToUpperInvariant(voce[0]) + voce.Substring(1);

            return voce;
        });
    }

    /// <summary>Ponte pro TranslationServer: devolve o texto do <see cref="T"/>
    /// e nome vazio quando nao ha traducao, pro Godot manter o original.</summary>
    private sealed partial class JsonTranslation : Translation
    {
        public override StringName _GetMessage(StringName srcMessage, StringName context)
        {
            string original = (string)srcMessage;
            string traduzido = T(original);

            // An empty StringName tells Godot there is no translation, so it keeps the source
            // text. In Portuguese, any accented result counts as a translation.
            if (traduzido != original)
                return new StringName(traduzido);

            return new StringName();
        }
    }
}

/// <summary>Log do cliente com contagem de avisos e erros; cada erro tambem
/// vai pro relatorio de falhas.</summary>
public static class Log
{
    public static bool Diag;

    static int warnings;
    static int errors;

    /// <summary>Quantidade de avisos e erros registrados ate agora.</summary>
    public static int Warnings => warnings;
    public static int Errors => errors;

    public static void Info(string msg) => GD.Print($"[{System.DateTime.Now:HH:mm:ss}] {msg}");

    public static void Warn(string msg)
    {
        // Interlocked keeps the counts exact when several threads log at once. Info is never
        // counted.
        System.Threading.Interlocked.Increment(ref warnings);
        GD.Print($"[{System.DateTime.Now:HH:mm:ss}] AVISO: {msg}");
    }

    public static void Error(string msg)
    {
        System.Threading.Interlocked.Increment(ref errors);
        GD.PrintErr($"[{System.DateTime.Now:HH:mm:ss}] ERRO: {msg}");
        // Every error is also passed to CrashReport.Write, not only printed.
        CrashReport.Write("Erro", msg);
    }
}

/// <summary>Salva usuario e senha na maquina, pra proxima vez o login ja vir
/// preenchido. O arquivo e cifrado pelo ConfigFile do Godot com uma senha
/// derivada do id da maquina. O login fica pendente (Pendente) e so e gravado
/// quando o servidor confirma (Confirmar).</summary>
public static class LoginSalvo
{
    const string Arquivo = "user://login.dat";

    /// <summary>
    /// The password depends on this machine's id, so a file copied from another machine fails to
    /// load and SenhaDe returns null.
    /// </summary>
    static string Chave() => "Ragnarok4th|" + OS.GetUniqueId();

    public static bool Existe => Godot.FileAccess.FileExists(Arquivo);

    public static string SenhaDe(string usuario)
    {
        if (!Existe || string.IsNullOrEmpty(usuario)) return null;

        var cfg = new ConfigFile();
        if (cfg.LoadEncryptedPass(Arquivo, Chave()) != Error.Ok) return null;

        // The password is returned only for the same user that was saved; any other name gets
        // null.
        return (string)cfg.GetValue("login", "usuario", "") == usuario
            ? (string)cfg.GetValue("login", "senha", "") : null;
    }

    public static void Pendente(string usuario, string senha, bool lembrar)
    {
        // uma tentativa nova substitui a que ainda esperava resposta
        usuarioPendente = usuario;
        senhaPendente = senha;
        lembrarPendente = lembrar;
        temPendente = true;
    }

    static string usuarioPendente;
    static string senhaPendente;
    static bool lembrarPendente;
    static bool temPendente;

    /// <summary>Chamado quando o servidor aceita o login: grava o pendente se
    /// "Lembrar" estiver marcado, senao apaga o login salvo.</summary>
    public static void Confirmar()
    {
        // Without a pending attempt this does nothing, so a second confirmation of the same login
        // has no effect.
        if (!temPendente) return;
        temPendente = false;

        if (lembrarPendente)
        {
            var cfg = new ConfigFile();
            cfg.SetValue("login", "usuario", usuarioPendente);
            cfg.SetValue("login", "senha", senhaPendente);
            // Replaces the whole file, so only one login is ever kept.
            cfg.SaveEncryptedPass(Arquivo, Chave());
        }
        else
            Apagar();

        senhaPendente = null; // senha fica o menor tempo possivel na memoria
    }

    public static void Apagar()
    {
        if (Existe)
            DirAccess.RemoveAbsolute(ProjectSettings.GlobalizePath(Arquivo));
    }
}
