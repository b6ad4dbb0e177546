/*
 * Holds, as static data, the checklist of what a user must fill in a model for the hydro-sanitary
 * factory kit to work, and turns it into one plain-text document. A summary paragraph and an
 * ordered list of titled sections are built once by the static field initializers. Each section
 * holds items tagged with a priority level. ComoTexto walks that data in list order and calls
 * Rotulo to turn each item's level into a bracketed uppercase label. Nothing here reads or checks
 * a model: the strings are only stored and printed, so changing the guidance means editing these
 * literals.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace DalreTor.Models
{
    /// <summary>
    /// O QUE o usuário tem que PREENCHER no modelo para o Kit Fábrica Hidrossanitário
    /// funcionar (explodidas, listas, mapa).
    /// </summary>
    public static class GuiaPreenchimento
    {
        /// <summary>Resumo do que o modelo precisa ter (apartamento e hall).</summary>
        public static string Resumo =
            "PEÇA = sistema + ambiente ('PEÇA H-01'); SUBPEÇA = o kit de fábrica ('SUB PEÇA H-01.1'), uma prancha A4 cada. Apartamento: Ambientes (Rooms) lançados e, no 'Comentários' de cada tubo da coluna e do desvio dela, \"Térreo\" (pavimento térreo, também em cada tubo do ramal de esgoto) ou \"SHAFT\" (pavimento tipo e último); hall: \"HALL\" no nome do arquivo, evite Ambientes, e o medidor em Acessórios do tubo, com \"hidrômetro\" no nome da família e ligado à rede. Sempre: tipos de sistema com nome reconhecido, tubos conectados, as 4 famílias de tag e um carimbo; depois, 'Calcular Peças e Subpeças' (aba 'Calcular'; marque 'Recalcular do zero' ao refazer) e os botões 1 a 10, em ordem, na aba 'Gerenciar Vistas'.";

        /// <summary>
        /// The four priority levels an item can carry. Rotulo maps each one to its printed tag:
        /// Obrigatorio to "OBRIGATÓRIO", Recomendado to "RECOMENDADO" and Opcional to "OPCIONAL".
        /// Info, and any value outside these four, map to "INFO". Levels are never used to sort or
        /// filter, so items print in the order they are declared, whatever their level.
        /// </summary>
        public enum Nivel { Obrigatorio, Recomendado, Opcional, Info }

        /// <summary>
        /// One guidance entry: a level and the text printed after its label. Both are public
        /// mutable fields, so any code that holds the shared Secoes list can change an entry, and
        /// the next ComoTexto call prints the changed value.
        /// </summary>
        public class Item
        {
            /// <summary>
            /// Chooses the bracketed tag in front of the text, through Rotulo. It is not checked
            /// against the declared members, so a cast value such as (Nivel)9 still prints as
            /// "[INFO]".
            /// </summary>
            public Nivel Nivel;
            /// <summary>
            /// Printed as it is, right after the label; it is not trimmed, wrapped or escaped. A
            /// null here prints as nothing after the label, because string concatenation treats
            /// null as an empty string.
            /// </summary>
            public string Texto;
            /// <summary>
            /// Positional constructor, so each entry in Secoes fits in one expression, with the
            /// level first and the text second. It stores both arguments without validation.
            /// </summary>
            public Item(Nivel nivel, string texto) { Nivel = nivel; Texto = texto; }
        }

        /// <summary>
        /// A titled group of items. In ComoTexto the title becomes a heading line, and the whole
        /// group is skipped when it has no items.
        /// </summary>
        public class Secao
        {
            /// <summary>
            /// Upper-cased with the invariant culture only when printed, so "Hall" comes out as
            /// "HALL"; the stored value keeps its mixed case.
            /// </summary>
            public string Titulo;
            /// <summary>
            /// Starts as an empty list rather than null. The section initializers below use the
            /// "Itens = { ... }" collection-initializer form, which calls Add on this existing list
            /// instead of assigning a new one. Without this initializer, building the static data
            /// would fail with a NullReferenceException. It also lets ComoTexto read Itens.Count
            /// without a null check.
            /// </summary>
            public List<Item> Itens = new List<Item>();
        }

        /// <summary>
        /// The ordered checklist that ComoTexto prints: sections in list order, and items in
        /// declared order inside each section. readonly only stops the field from being reassigned.
        /// The list, its sections and their items stay mutable, and ComoTexto reads whatever they
        /// hold at call time. The list is built once, when the class's static fields are
        /// initialized.
        /// </summary>
        public static readonly List<Secao> Secoes = new List<Secao>
        {
            new Secao
            {
                // Each section is an object initializer that sets Titulo and then fills Itens with
                // Item instances, and the order written here is the order printed. In this first
                // section, the INFO note about the calculation report prints last, after six
                // OBRIGATÓRIO items. Levels are mixed freely inside a section: in "Hall", an INFO
                // item sits between OBRIGATÓRIO ones.
                Titulo = "Preencher em cada apartamento",
                Itens =
                {
                    new Item(Nivel.Obrigatorio,
                        "PAVIMENTO TÉRREO: escreva \"Térreo\" no 'Comentários' de cada tubo da prumada e de cada tubo do ramal de esgoto dos banheiros. Onde duas conexões se ligam direto, sem tubo entre elas, marque também uma delas. A prumada vira kit próprio e o ramal sai inteiro, sem corte em tê, junção e caixa sifonada. Só a troca de sistema, a coifa e o encontro com a prumada continuam cortando."),
                    new Item(Nivel.Obrigatorio,
                        "PAVIMENTO TIPO e ÚLTIMO PAVIMENTO: escreva \"SHAFT\" SÓ nos tubos da coluna do shaft (o ramal pendurado numa junção da coluna é cortado nela). Não escreva nada no ramal horizontal. O plugin não sabe de que pavimento é o arquivo: todo tubo de esgoto com \"SHAFT\" ou \"Térreo\" deixa de ser cortado nos tês e caixas, e isso junta kits que deviam ficar separados."),
                    new Item(Nivel.Obrigatorio,
                        "Em qualquer pavimento, marque CADA tubo vertical da coluna, inclusive os empilhados (tubo, luva, tubo). Marque também o tubinho do desvio entre dois lances (tubo comum de até 0,50 m, não Tubulação flexível); as luvas e conexões do meio entram sozinhas. A coluna vira kit próprio se a altura dos seus tubos verticais marcados, somada, der 0,90 m ou mais. Um tubo ou desvio da coluna SEM a palavra no 'Comentários' divide a coluna em pedaços. Aí cada pedaço precisa ter 0,90 m sozinho, e o que não tiver não vira kit próprio."),
                    new Item(Nivel.Obrigatorio,
                        "A marca vale quando o 'Comentários' da instância CONTÉM \"terreo\" ou \"shaft\" ('TERREO', 'kit térreo' e 'shaft-01' valem; acento, maiúsculas e pontuação não importam). Em água, gás e incêndio ela é ignorada; 'Comentários do tipo' e nome de nível não contam. Apague essas palavras escritas por outro motivo ('PAV. TÉRREO', 'desce no shaft') em tubos, conexões e louças. No tubo elas ligam a regra da prumada e, em qualquer elemento, tiram os cortes de tê, junção e caixa das ligações dele."),
                    new Item(Nivel.Obrigatorio,
                        "Lance os Ambientes (Rooms) no PRÓPRIO arquivo da tubulação, colocados e fechados (com área): cada Ambiente vira uma PEÇA por sistema (ex.: 'BWC 55'). Sem eles, tudo cai em '(sem ambiente)', uma peça por sistema para o arquivo inteiro, e listas, plantas e JSON saem sem ambiente. Só o arquivo do hall dispensa Ambientes."),
                    new Item(Nivel.Obrigatorio,
                        "Use um apartamento por arquivo. Calcular, Planta Geral, Quantitativo Geral e A1 pegam o arquivo inteiro, o multiplicador de apartamentos multiplica essa soma e o nome digitado não filtra nada. Não modele o hidrômetro no arquivo do apartamento nem ponha \"HALL\" no nome dele. Com hidrômetro ligado à rede, a água ligada a ele (até 1,5 m acima ou abaixo) vira kit do hidrômetro e tubo de apartamento, picado em cada tê. Com ele ou com \"HALL\" no nome, todo o pluvial de cada PEÇA vira um kit só. O hidrômetro fica no arquivo do hall."),
                    new Item(Nivel.Info,
                        "O relatório do Calcular lista 'PRUMADA sem marca: id …' para cada tubo vertical de esgoto, ventilação ou pluvial com 0,90 m ou mais e sem marca. Ache o tubo em Gerenciar > Seleção por ID e decida se marca (tubos curtos empilhados não aparecem). No hall, ignore as linhas de pluvial: lá ele já vira um kit só. O relatório mostra também cada coluna aceita ('PRUMADA aceitou coluna…') e cada recusa ('< 0,90 m'; 'pouco vertical' = mais de ~18° fora do prumo, normal no tubo horizontal marcado do ramal).")
                }
            },
            new Secao
            {
                Titulo = "Hall",
                Itens =
                {
                    new Item(Nivel.Obrigatorio,
                        "Ponha \"HALL\" no nome do arquivo do hall (basta conter; maiúsculas não importam): é o que garante que TODO o pluvial vire UM kit só ('pluvial juntado num kit só' no relatório). Sem \"HALL\" no nome, isso só acontece se pelo menos um hidrômetro estiver ligado à rede e com o lado da alimentação reconhecido. A junção é feita por PEÇA: evite Ambientes (Rooms) no hall ou deixe todo o pluvial no mesmo Ambiente, senão sai um kit de pluvial por Ambiente. No hall não precisa de marca no 'Comentários'; no apartamento, o pluvial segue a regra de sempre."),
                    new Item(Nivel.Obrigatorio,
                        "O hidrômetro é uma família da categoria Acessórios do tubo com \"hidrômetro\" no nome (basta conter; acento e maiúsculas não importam). A caixa de medidores (ex.: 'ZENMEVEX_HID_CAIXA DE HIDRÔMETROS', que no template está em Peças hidrossanitárias) também tem \"hidrômetro\" no nome. Por isso ela não pode estar em Acessórios do tubo: lá seria lida como medidor. Ela pode ficar solta junto dos medidores, sem ligar nos tubos, e entra no kit do hidrômetro."),
                    new Item(Nivel.Info,
                        "KIT DO HIDRÔMETRO (1 subpeça, sempre a .1 da peça de água, ex.: 'SUB PEÇA H-02.1'): as caixas, os medidores e toda a alimentação antes deles (prumada, tês, buchas, registros) até a ponta da prumada, onde fica o joelho azul, que não precisa estar modelado. Entra também a saída de cada medidor até o 1º joelho, inclusive. TUBO DE CADA APARTAMENTO: começa depois desse joelho e é dividido em cada tê. O trecho até o 1º tê é uma subpeça, cada ramal que sai do tê é outra, e assim a cada novo tê. O tê vai com o ramal que sai de lado (no tê 25-25-20, o de 20); se a água entra pela lateral, vai com o ramal de saída mais fino. Por isso cada medidor costuma gerar várias subpeças, numeradas logo depois do kit do hidrômetro, na ordem do caminho da água."),
                    new Item(Nivel.Obrigatorio,
                        "Ligue de verdade os tubos e conexões da alimentação e das saídas: o plugin segue a rede conectada. O 1º joelho da saída é achado pelo nome da família, que precisa conter \"joelho\", logo depois do medidor e sem tê no caminho. Sem ele, a saída inteira vai com o tubo do apartamento. O lado da alimentação é reconhecido sozinho: é o tubo compartilhado pelos medidores. Com um medidor só, é o lado que tem registro (família com \"registro\" no nome) a até 4 componentes do medidor, sem tê no caminho, e só desse lado."),
                    new Item(Nivel.Obrigatorio,
                        "Use um arquivo por andar de medidores. A faixa de altura vai de 1,5 m abaixo do medidor mais baixo até 1,5 m acima do mais alto. Tubo ou conexão com o centro fora dela segue a regra comum, o que corta a prumada que continua para outros andares. Mas, com medidores em andares diferentes no mesmo arquivo, todos os quadros saem num kit do hidrômetro só, sem aviso. Confira no relatório a linha 'HIDRÔMETRO: N medidor(es) → 1 kit(s) do hidrômetro … + N tubo(s) de apartamento …, divididos em N kit(s) nas N derivação(ões)'. Com um andar só, mais de 1 kit do hidrômetro ou 'sem lado de alimentação claro' indica conector solto ou rede ambígua.")
                }
            },
            new Secao
            {
                Titulo = "Carregar uma vez no arquivo",
                Itens =
                {
                    new Item(Nivel.Obrigatorio,
                        "As 4 famílias de tag. Três \"Ralnetix_descrição\", uma em cada categoria: Identificadores de peça hidrossanitária, Identificadores de conexão de tubo e Identificadores de acessório de tubo (tag multicategoria não serve). O nome delas precisa conter \"ralnetix\" e \"descri\" (acento, maiúsculas, '_' e '-' não importam; ex.: 'Ralnetix_descrição conexões'). Deixe uma família só, com um tipo só, em cada categoria: com mais de uma, o plugin escolhe sozinho e você não controla qual. Se faltar a de uma categoria, os elementos dela saem sem tag e o relatório não avisa. A quarta é a de TUBO (Identificadores de tubo), com \"comprimento\" no nome da família (não precisa de \"ralnetix\"), lendo o Comprimento do tubo: sem ela, a explodida sai sem metragem e o relatório avisa."),
                    new Item(Nivel.Obrigatorio,
                        "Na família de cada uma das 3 tags \"Ralnetix_descrição\", a legenda (o texto da tag) tem de mostrar o parâmetro compartilhado RALNETIX_Descrição do arquivo 'FensaRio_SharedParams.txt' (pasta WelvoNix em Documentos, grupo 'Ralnetix'). Esse arquivo é criado no 1º Calcular ou em 'Injetar Parâmetros'. No Editor de família, aponte para ele em Gerenciar > Parâmetros compartilhados. Depois selecione a legenda > Editar legenda > Adicionar parâmetro, escolha RALNETIX_Descrição e ponha-o na legenda. Um RALNETIX_Descrição criado à mão, mesmo com o nome igual, é outro parâmetro e deixa a tag em branco."),
                    new Item(Nivel.Obrigatorio,
                        "Pelo menos um carimbo (família da categoria Blocos de margens e carimbo), senão as pranchas param com 'Nenhum carimbo (title block) carregado no projeto'. Nas A4, use a família que contém \"FOLHA-A4_2021_HID\" ('ZENMEVEX_INS_FOLHA-A4_2021_HID', com a faixa da legenda de DN); na A1, uma que contém \"FOLHA-A1\". Acento, maiúsculas, '-' e '_' não importam, mas espaço importa. Sem elas, o plugin usa outro carimbo (na A4, sem avisar) e os quadros podem cair em cima do selo."),
                    new Item(Nivel.Recomendado,
                        "Uma etiqueta de ambiente (Identificadores de ambiente) que mostre o NOME do Ambiente: a Planta Geral usa a primeira carregada, e sem nenhuma o nome vira texto solto de 3 mm. Se a planta disser '0 ambiente(s) nomeado(s)', confira se os Ambientes estão no mesmo nível dela. Tenha também dois tipos de viewport. Um COM título, com \"Título\" ou \"Title\" no nome e sem a palavra \"sem\" (ex.: 'Título com linha'). Outro SEM título, com \"sem\" e \"título\" ou \"No Title\" no nome (ex.: 'Sem título'); maiúsculas e acento não importam. Não deixe outro tipo com \"sem\" e \"título\" no nome (ex.: 'Título sem linha'): o plugin pode escolhê-lo como o sem título. Sem o tipo sem título, a lista de materiais e as legendas saem com título embaixo."),
                    new Item(Nivel.Obrigatorio,
                        "Não apague nem expurgue os tipos que todo template tem e o plugin reaproveita. São eles: tipo de vista 3D, de planta de piso, de vista de desenho, de região preenchida, o padrão de preenchimento sólido e ao menos um tipo de texto (os 'RALNETIX_KITHID_TXT_…' o próprio plugin cria). Sem eles, explodidas, mapa, plantas, listas ou legendas não saem."),
                    new Item(Nivel.Recomendado,
                        "Em cada TIPO de tubo, conexão, acessório, louça e equipamento, preencha \"Descrição do Material\" (parâmetro do template, que o plugin não cria) com o nome de compra. Vale só o texto até a 1ª vírgula, com o DN padronizado: 'Joelho 90º 50mm, Esgoto Série Normal - TIGRE' vira 'Joelho 90º DN 50mm' na lista e 'Joelho 90º DN50' na tag. Textos iguais somam numa linha. Se o tipo não tiver 'Descrição do Material', o plugin usa a 'Descrição' do tipo (ou a 'Tigre: Descrição') e, sem nenhuma, o nome do tipo ou da família; nesse caso, preencha a 'Descrição' com a mesma regra."),
                    new Item(Nivel.Obrigatorio,
                        "Em TIPO usado em mais de uma bitola, não escreva medida (DN50, 50mm, Ø 50mm) antes da 1ª vírgula da 'Descrição do Material', nem da 'Descrição' ou da 'Tigre: Descrição' quando é ela que vale. O plugin usa a medida escrita no lugar da bitola real. Todas as bitolas desse tipo saem com ela, somadas numa linha, na lista, no Quantitativo Geral, no JSON e na tag, sem aviso. Sem medida escrita, ele põe o DN de cada componente.")
                }
            },
            new Secao
            {
                Titulo = "Conferir no modelo",
                Itens =
                {
                    new Item(Nivel.Obrigatorio,
                        "Toda a tubulação tem de estar no PRÓPRIO arquivo aberto (nada de vínculo é lido, nem tubo nem Ambiente). As categorias lidas são Tubulação, Tubulação flexível, Conexões de tubo, Acessórios do tubo, Peças hidrossanitárias, Sprinklers, Equipamento mecânico e Modelos genéricos; o resto fica fora do kit, sem aviso. Cuidado com Modelo genérico ou Equipamento mecânico que não é hidráulico (bancada, móvel) a até ~1,5 m da tubulação: ele entra no kit. Passe-o para outra categoria (ex.: Mobiliário), afaste-o ou exclua."),
                    new Item(Nivel.Obrigatorio,
                        "Ligue de verdade os conectores de tubos, conexões, acessórios e louças: o kit segue a tubulação CONECTADA, não a proximidade. Componente só encostado não conta, e mudança de diâmetro não corta. Onde falta ligação o kit se parte, sem aparecer em 'por que partiu'. Se o relatório disser que a regra está 'FRAGMENTANDO o kit', procure ligações soltas."),
                    new Item(Nivel.Obrigatorio,
                        "O NOME de cada tipo de sistema de tubulação precisa conter uma palavra-chave, em qualquer parte. Vale a primeira desta ordem: \"gordura\", \"sabão\", \"ventil\", \"pluvia\", \"gás\"/\"GLP\", \"incêndio\"/\"sprinkler\"/\"hidrante\", \"água quente\", \"água\"/\"hidraul\", \"esgoto\"/\"sanitar\". Acento e maiúsculas não importam. Hífen, '_' e pontuação são apagados e colam as palavras, então \"água quente\" precisa de UM espaço: 'Água quente' vale, mas 'Água-Quente' e 'Água_Quente' viram água. O plugin lê o parâmetro \"Tipo de sistema\" pelo nome, então use o Revit em português: em inglês ('System Type') nenhuma peça é criada."),
                    new Item(Nivel.Recomendado,
                        "Cuidado: 'Drenagem', 'AF' ou 'EP' sozinhos não valem, 'Esgoto - Descargas' vira gás (tem \"gas\" dentro) e 'Água fria e quente - Distribuição' conta como água. Confira antes com o botão 'Diagnóstico do Modelo', que não altera nada. Em 'TIPO DE SISTEMA', veja se todos os nomes têm palavra-chave (é essa lista que vale, apesar de o título dizer 'plano B'). Em 'grau 0 (ISOLADO — fora da rede)', veja quantos elementos estão sem nenhuma ligação (anéis, luvas e caps sem conector são normais ali); em 'Cômodos com área > 0', se há Ambientes. Depois do Calcular, veja \"'Tipo de sistema' NÃO RECONHECIDOS\" no relatório: elemento sem sistema reconhecido herda o do vizinho (ligado ou a até ~1,5 m) ou fica fora de vistas, listas e JSON."),
                    new Item(Nivel.Obrigatorio,
                        "Mantenha o mesmo tipo de sistema de ponta a ponta em cada rede, inclusive nas conexões do meio (ex.: joelho com sistema de gordura entre tubos de ventilação). Onde ele troca, o kit costuma ser cortado ('troca de SISTEMA (X → Y)' no relatório). Mas, nos pontos em que a tabela de regras do plugin manda unir, não há corte nem aviso, e o elemento vai para a PEÇA da maioria do kit. Confira os sistemas com filtro ou tabela antes de calcular."),
                    new Item(Nivel.Obrigatorio,
                        "Se houver coifa (passagem de laje), o nome da FAMÍLIA dela precisa conter \"Vedante Flexível\", ex.: 'Astra - Vedante Flexível Duplo - CFD'. Acento e maiúsculas não importam, mas entre as palavras vai UM espaço comum, sem '_' ou '-'. A família tem de estar numa das categorias lidas. Sem isso, o conjunto que sobe da laje (corrugado, sifão, prolongador) sai picado em vários kits, sem aviso."),
                    new Item(Nivel.Recomendado,
                        "Use as famílias de conexão do template sem renomear: a regra de corte aprendida é achada pelo nome da família, e família desconhecida cai na regra geral (tê e junção cortam a derivação). O componente logo abaixo da coifa entra no kit dela, sem puxar o resto, se a família contiver \"Conector_Simples_Esgoto\" (palavras coladas ou com '_' ou '-', nunca com espaço)."),
                    new Item(Nivel.Recomendado,
                        "Modele a caixa sifonada em Peças hidrossanitárias: assim o plugin a trata como caixa. Quando a família não está na tabela de regras, o tubo da saída (a boca de maior diâmetro) fica no kit dela e cada entrada fecha o kit que chega. Só Peças hidrossanitárias, Conexões, Acessórios e Tubos ganham tag: caixa de gordura em Modelo genérico sai sem tag, sem aviso."),
                    new Item(Nivel.Recomendado,
                        "A planta nasce no nível que a maioria dos elementos do kit usa ('Nível de referência' do tubo, 'Nível' das conexões e louças); o nome do nível não importa. Então associe tubos e conexões ao nível em que a planta hidráulica deve sair. Com worksets, deixe os da hidráulica e da arquitetura de fundo como 'Visível em todas as vistas' (Colaborar > Worksets). O Mapa e as plantas não tornam visível um workset oculto: o que estiver nele fica de fora, sem aviso.")
                }
            },
            new Secao
            {
                Titulo = "Na hora de gerar",
                Itens =
                {
                    new Item(Nivel.Obrigatorio,
                        "Com o .rvt ativo, abra 'Kit Fábrica Hidro' (aba 'DalreTor' > painel 'Hidrossanitário') e rode primeiro 'Calcular Peças e Subpeças' (aba 'Calcular'). Só o 'Diagnóstico do Modelo' e o 'Injetar Parâmetros' podem vir antes. Os outros botões só leem os códigos gravados: elemento modelado depois do último Calcular fica fora de vistas, listas e JSON. Sem Calcular, o '4 · Listas de Materiais' apaga as listas antigas e cria zero, sem avisar."),
                    new Item(Nivel.Obrigatorio,
                        "Ao recalcular um arquivo já calculado (mudou marca, sistema, Ambiente ou modelagem), marque 'Recalcular do zero', que vem desmarcada. Desmarcada, só os campos vazios recebem código, e mapa, vistas e listas continuam com a divisão antiga. Mesmo marcada, ela não apaga o código antigo de um elemento que o Calcular deixou de fora (ex.: perdeu o 'Tipo de sistema'), e ele continua no kit antigo. Ache-o com uma tabela ou filtro que mostre 'Tipo de sistema' e RALNETIX_Peça HID, e apague à mão o RALNETIX_Peça HID e o RALNETIX_Sub Peça HID dele."),
                    new Item(Nivel.Recomendado,
                        "Depois do Calcular, confira o resumo da janela. Se aparecer 'Sem sistema', veja \"'Tipo de sistema' NÃO RECONHECIDOS\" no relatório. 'Sem ambiente' e 'Anexados por proximidade' iguais ao total são normais no hall, sem Ambientes; no apartamento, 'Sem ambiente' alto indica que faltam Ambientes. O relatório 'FensaRio_Pecas.txt' abre sozinho no Bloco de Notas e fica numa pasta temporária do Revit que muda a cada sessão: para guardar ou mandar ao time, use Arquivo > Salvar como. Se o topo dele mostrar 'sem o parâmetro', clique em 'Injetar Parâmetros' para ver qual falhou (ex.: 'FALHA ao vincular') e recalcule. Se mostrar 'somente leitura', esses elementos não aceitam escrita (o caso típico é estarem num grupo de modelo): desagrupe e recalcule."),
                    new Item(Nivel.Recomendado,
                        "Em cada PEÇA do relatório, o bloco 'por que partiu (N fronteira(s))' (procure \"por que partiu\" com Ctrl+F) mostra, para cada par de subpeças vizinhas, o motivo e os IDs de uma ligação cortada entre elas. No hall, os cortes da regra do hidrômetro aparecem como 'sem motivo registrado'. Use Gerenciar > Seleção por ID para achar o ponto no Revit."),
                    new Item(Nivel.Obrigatorio,
                        "Siga a numeração dos botões da aba 'Gerenciar Vistas'. Os botões 1 a 5 montam as pranchas A4 (o 5 precisa do 1; 2, 3 e 4 completam a folha). Os botões 6 a 10 montam a prancha geral A1 (o 10 precisa de 6, 7, 8 e 9 e usa o Mapa de PEÇAS, não o 'Mapa de Subpeças'). Depois de um novo Calcular ou de mudar uma 'Descrição do Material', gere de novo 1 a 5 e 6 a 10, na ordem: listas, vistas e pranchas são uma foto e não se atualizam sozinhas. Botões avulsos: 'Gerar Vistas (Peças)' apaga as explodidas e os mapas (depois, refaça 2, 5, 6 e 10), e 'Criar Vista 3D' de uma subpeça troca a vista do passo 1 (depois, rode o 5)."),
                    new Item(Nivel.Obrigatorio,
                        "O '9 · Quantitativo Geral' e o 'Exportar JSON (Plataforma)' pedem o nome do apartamento (obrigatório) e quantos apartamentos desse tipo existem (inteiro, 1 ou mais; QT.TOTAL = QT/APTO × esse número). Gerar de novo com o mesmo nome substitui a tabela (gerar 'Tipo A' apaga também 'Tipo A (cobertura)'). A A1 usa o quantitativo gerado por último: depois do 9, rode o 10 de novo."),
                    new Item(Nivel.Obrigatorio,
                        "Antes de abrir o plugin para gerar de novo, ative uma vista sua que não seja 'KIT HID - …' (ex.: uma planta do projeto). Ao fechar a janela, o plugin abre a vista que gerou, e na rodada seguinte a vista ativa não é apagada. A nova nasce com ' (2)', e a A4 continua com a lista ou a planta ANTIGA, ganha uma folha extra só com o isométrico ou fica com uma folha vazia, sem aviso."),
                    new Item(Nivel.Recomendado,
                        "Não crie vistas, folhas ou filtros com nome começando por 'KIT HID - ', 'KIT HID PEÇA ' ou 'KIT HID SUB ', nem ponha vista do plugin numa folha sua. O plugin apaga e refaz pelo nome, sem aviso, e o '5 · Gerar Pranchas (A4)' apaga toda folha com vista 'KIT HID - …' (só escapa a 'KIT HID - PRANCHA GERAL'; não a renomeie). Também não ajuste à mão tags, listas, legendas e pranchas geradas, nem o RALNETIX_Descrição: tudo é refeito na próxima geração. Mude a 'Descrição do Material' do tipo e gere de novo.")
                }
            },
            new Secao
            {
                Titulo = "O plugin faz sozinho",
                Itens =
                {
                    new Item(Nivel.Info,
                        "Os parâmetros RALNETIX_Peça HID, RALNETIX_Sub Peça HID, RALNETIX_Sistema HID, RALNETIX_Ambiente HID, RALNETIX_Gabarito HID e RALNETIX_Descrição são criados e vinculados pelo plugin (não crie à mão). 'Abreviatura do sistema', 'Encaminhamento (Construção)', 'Ambiente (Construção)', 'Identificação do elemento (Construção)', 'Nome do sistema' e os nomes dos níveis não são usados. Se o Mapa ou as plantas disserem 'Parâmetro … não encontrado', rode o Calcular: ele cria os parâmetros e grava os códigos. Se a mensagem continuar, clique em 'Injetar Parâmetros'. Se ele mostrar 'FALHA ao vincular', apague o parâmetro de mesmo nome em Gerenciar > Parâmetros do projeto, injete de novo e recalcule com 'Recalcular do zero'."),
                    new Item(Nivel.Info,
                        "O Calcular grava a peça ('PEÇA H-01') e a subpeça ('SUB PEÇA H-01.1'): não precisa digitar códigos, e é normal faltar um número ou um kit aparecer sob duas peças. As subpeças são numeradas da mais comprida para a mais curta, em metros de tubo; no hall vêm primeiro o kit do hidrômetro e depois os kits do tubo de cada apartamento, na ordem do caminho da água. Sozinho, ele também dá a quem está fora de Ambiente o ambiente do vizinho ligado e passa anéis, luvas e caps ao vizinho mais próximo (até ~1,5 m). E junta ao kit vizinho a sobra curta entre dois cortes ('JUNTA ÓRFÃ') e o ponto curto de louça de esgoto ('RAMO TERMINAL')."),
                    new Item(Nivel.Info,
                        "A tabela de regras aprendidas vem com o plugin e é copiada sozinha para a pasta WelvoNix em Documentos; a linha 'TABELA APRENDIDA' do relatório mostra de onde ela veio. 'AUSENTE' (0 assinaturas) quer dizer que o plugin instalado está sem a tabela de fábrica, e os kits saem diferentes: reinstale ou atualize o plugin e recalcule. 'LOCAL TREINADA nesta máquina' quer dizer que ela foi treinada aqui e não recebe mais a de fábrica: para voltar a ela, apague 'KitHid_RegrasAprendidas.txt' dessa pasta e recalcule com o gabarito vazio."),
                    new Item(Nivel.Info,
                        "Vistas 3D, explodidas (tags, cores por DN e legenda), plantas (cor por código e legenda), mapa, listas, pranchas e o JSON (na Área de Trabalho, sem alterar o modelo) são montados sozinhos, sem modelo de vista, filtro ou tag à mão. O tubo pega a cor do DN mais próximo da régua (20, 25, 32, 40, 50, 60, 75, 85, 100 e 150 mm) quando está a até 15% dele (mínimo 3 mm). A legenda mostra esse DN da régua: 110 mm sai na cor e com a legenda do DN 100. Só sai cinza o que fica mais longe que isso. Ficam sem tag as famílias com \"anel\" no nome e os pontos de utilização (\"ConectorGeral\" ou \"Conector Geral\" no nome da família, que saem também da lista). A coluna 'CÓD.SAP' sai sempre vazia.")
                }
            },
            new Secao
            {
                Titulo = "Opcional",
                Itens =
                {
                    new Item(Nivel.Opcional,
                        "Para tirar um item da lista, escreva \"Não Listar\" ou \"Não Incluir\" como texto INTEIRO da 'Descrição do Material' do TIPO, ou ponha \"Não Usar\" no NOME da família ou do tipo (ex.: 'ZENMEVEX_HID_SERIE-NORMAL_CAP_Não Usar'). Acento e maiúsculas não importam, mas o espaço entre as palavras é obrigatório ('Não-Listar', 'Nao_Usar' e 'Não Listar anel' não valem). O item sai só das listas e do JSON e continua no kit e nas vistas (a tag mostra 'Não Listar DN50'). \"Não Usar\" no nome da FAMÍLIA tira também a tag."),
                    new Item(Nivel.Opcional,
                        "Para corrigir um kit à mão, edite o RALNETIX_Sub Peça HID (ou o RALNETIX_Peça HID) dos elementos, em Propriedades > 'Dados de identidade', com qualquer texto. Árvore, vistas, listas e pranchas usam o que está gravado, e para ganhar A4 o código precisa começar com \"SUB\". O próximo Calcular mantém o ajuste com 'Recalcular do zero' desmarcada e o desfaz com ela marcada."),
                    new Item(Nivel.Opcional,
                        "RALNETIX_Gabarito HID: deixe vazio, a não ser para ensinar uma regra nova de subpeça. Aí dê a cada kit real um código PRÓPRIO (ex.: \"G-01\", \"G-02\") em TODOS os elementos dele. Marque também os kits vizinhos, cada um com o seu código: a fronteira só é aprendida entre dois elementos marcados com códigos diferentes (5 a 10 kits bastam). Não use o formato do plugin ('SUB PEÇA H-…'): ele é descartado. Se preferir marcar no RALNETIX_Sub Peça HID, use esses mesmos códigos e clique logo em '1. Transcrever Sub Peça → Gabarito' (aba 'Gabarito'), nunca depois de um Calcular. Com gabarito preenchido, todo Calcular regrava a tabela de regras desta máquina, que deixa de receber a de fábrica: avise quem mantém o plugin."),
                    new Item(Nivel.Opcional,
                        "Para organizar as PLANTAS no Navegador de projeto, crie dois parâmetros de projeto (Gerenciar > Parâmetros do projeto), de instância, do tipo Texto, na categoria Vistas, com os nomes exatos \"Subdisciplina\" e \"Etapa de Projeto\", e organize o Navegador por eles. O plugin preenche só as plantas que gera ('KIT HID' e 'Documentação' na Planta Geral, 'Trabalho' nas de kit); as outras vistas não são organizadas. Para o cabeçalho do JSON, preencha 'Nome do projeto', 'Número do projeto' e 'Nome do cliente' em Gerenciar > Informações do projeto. As opções da aba 'Gerenciar Vistas' já vêm com padrão (Enquadrar marcado, Alto, Iso NE, 1:25), mas a explodida que já existe fica travada: para mudar o ângulo, apague antes as vistas 'KIT HID - EXPLODIDA …'.")
                }
            }
        };

        /// <summary>
        /// Maps a level to the uppercase Portuguese tag that ComoTexto puts in brackets before each
        /// item. For example, Rotulo(Nivel.Recomendado) returns "RECOMENDADO", and ComoTexto turns
        /// an item at that level into "  • [RECOMENDADO] " followed by its text.
        /// </summary>
        public static string Rotulo(Nivel n)
        {
            // Three levels are matched explicitly. The default arm covers the fourth, Info, and
            // also handles any integer cast to Nivel, so the method returns a non-null label for
            // every input.
            switch (n)
            {
                // The tags are literal text, spelled with accents where the word has them
                // ("OBRIGATÓRIO"). They are independent of the enum member names, so renaming a
                // member does not change the printed output.
                case Nivel.Obrigatorio:  return "OBRIGATÓRIO";
                case Nivel.Recomendado:  return "RECOMENDADO";
                case Nivel.Opcional:     return "OPCIONAL";
                // Reached by Nivel.Info and by any undefined value. A new member added to Nivel
                // without its own case here prints as "[INFO]".
                default:                 return "INFO";
            }
        }

        /// <summary>
        /// Renders the whole checklist as one string. It writes a fixed heading line and a blank
        /// line, then the Resumo paragraph and a blank line. Each non-empty section follows as an
        /// uppercase title, one bulleted line per item and a blank line. Line breaks come from
        /// AppendLine, so they follow Environment.NewLine. The blank line after the last section is
        /// trimmed, so the result ends with the last item's text.
        /// </summary>
        public static string ComoTexto()
        {
            // Collects every piece in one builder, because the text is assembled from many small
            // appends inside loops.
            var sb = new StringBuilder();
            // Fixed heading that does not depend on Resumo or Secoes, so it is printed even when
            // both are empty.
            sb.AppendLine("KIT FÁBRICA HIDROSSANITÁRIO — O QUE PREENCHER NO MODELO");
            // A bare AppendLine adds only a line break, which leaves a blank line between the
            // heading and what follows.
            sb.AppendLine();
            // Resumo is a public static field read at call time, so the paragraph printed is
            // whatever it holds at that moment. The Length check drops both the paragraph and its
            // trailing blank line when it has no characters. Length is read directly, so Resumo is
            // expected to be non-null here.
            if (Resumo.Length > 0) { sb.AppendLine(Resumo); sb.AppendLine(); }

            // The Where filter drops sections whose Itens list is empty, so such a section prints
            // neither its title nor its trailing blank line. The filter runs lazily as the loop
            // advances, over Secoes as it stands at that moment.
            foreach (var s in Secoes.Where(x => x.Itens.Count > 0))
            {
                // Titles are upper-cased with the invariant culture, so the heading does not vary
                // with the machine's culture settings. For example, "Na hora de gerar" prints as
                // "NA HORA DE GERAR".
                sb.AppendLine(s.Titulo.ToUpperInvariant());
                // Each item is written with one AppendLine: two spaces, a bullet, the bracketed
                // label from Rotulo, then the text. For example, new Item(Nivel.Opcional, "X")
                // prints as "  • [OPCIONAL] X". Items keep their declared order, and nothing here
                // groups or sorts them by level.
                foreach (var it in s.Itens) sb.AppendLine("  • [" + Rotulo(it.Nivel) + "] " + it.Texto);
                // Blank line that separates this section from the next one. After the last
                // section, the TrimEnd below removes it.
                sb.AppendLine();
            }
            // TrimEnd with no arguments strips all trailing white space. Here that removes the
            // final section's blank line and the line break after its last item, so the text never
            // ends with an empty line. It also strips any white space at the end of the last
            // printed text itself. If every section were empty, the result would end with Resumo's
            // last character, or with the heading when Resumo has no characters either.
            return sb.ToString().TrimEnd();
        }
    }
}
