/*
 * Holds translated UI text for Italian and Portuguese as tables of message ids to text, and
 * manages which of seven languages the app uses. LanguageService keeps the active language in
 * Current, which starts as PT. Initialize must run at startup to replace that default with a
 * choice saved in a small JSON file or, if there is none, with one detected from the Windows UI
 * culture. SetLanguage changes Current, writes it back through Save and raises LanguageChanged so
 * open windows can redraw their text. All lists the languages with their native names for a
 * picker, in the same order as the Lang enum.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text.Json;

namespace NortaRel.Services
{
    /// <summary>
    /// Italian table. Each key is a message id and each value is the text shown. Values containing
    /// {0}, {1} or {2} are composite-format templates, so formatting the Reconnecting entry with 2
    /// and 5 would give "Riconnessione... (2/5)". A literal brace inside a value would have to be
    /// doubled to survive such formatting.
    /// </summary>
    internal static class LangIT
    {
        /// <summary>
        /// Built once, when the class is first used. Because the initializer uses indexer
        /// assignment, a repeated key would silently keep the last value instead of throwing. Keys
        /// compare ordinally and case-sensitively, so "ftready" will not find FtReady. Readonly
        /// fixes only the reference: the dictionary can still be changed at run time, and every
        /// reader sees the change. The \n escapes inside values become real line breaks wherever
        /// the text is shown.
        /// </summary>
        public static readonly Dictionary<string, string> Dict = new()
        {
            ["P2P"] = "P2P",
            ["LoadingDots"] = "Caricamento...",
            ["InsertKey"] = "Inserisci chiave",
            ["ChangeKey"] = "Cambia chiave",
            ["YourIdLabel"] = "IL TUO ID (invia all'altro PC)",
            ["Copy"] = "Copia",
            ["CheckingNetwork"] = "Verifica della rete...",
            ["OtherPcIdLabel"] = "ID DELL'ALTRO PC",
            ["Connect"] = "Connetti",
            ["Recents"] = "RECENTI",
            ["Starting"] = "Avvio...",
            ["Support"] = "Supporto: ",
            ["BuyLicense"] = "Acquista licenza",
            ["CopyEmail"] = "Copia email",
            ["NatTooltip"] = "Verifica se la tua rete consente la connessione diretta tra i PC.",
            ["MicShareOn"] = "Microfono: attivato",
            ["MicShareOff"] = "Microfono: disattivato",
            ["MicShareTooltip"] = "Quando attivo, chi accede a questo PC sente il tuo microfono. Clicca per attivare/disattivare. L'audio di sistema non è interessato.",
            ["AudioMenuButton"] = "Audio",
            ["NatPairIncompatible"] = "Entrambi i PC segnalano NAT restrittivo. La connessione P2P diretta viene comunque tentata. Se fallisce, prova un altra rete su un PC.",
            ["VerifyingLicense"] = "Verifica della licenza...",
            ["ValidatingLicense"] = "Convalida della licenza...",
            ["ReadyPasteId"] = "Pronto. Incolla l'ID dell'altro PC per connetterti.",
            ["ReadyWithId"] = "Pronto. Il tuo ID: {0}",
            ["ReadyNoStun"] = "Pronto (senza STUN). Il tuo ID: {0}",
            ["HostModeExpired"] = "Modalità host (licenza scaduta). Il tuo ID: {0}",
            ["PreparingConnection"] = "Preparazione connessione...",
            ["StunFailed"] = "STUN fallito. Verifica la connessione internet.",
            ["LicenseInvalidConnect"] = "Licenza non valida. Inserisci una chiave per connetterti.",
            ["ExpiredConnectBlocked"] = "Licenza scaduta. Rinnova per connetterti ad altri computer.",
            ["HostModeBadge"] = "Modalità host (licenza scaduta)",
            ["TypeFullId"] = "Digita l'ID completo dell'altro PC (9 cifre).",
            ["CannotConnectSelf"] = "Non puoi connetterti a te stesso. Installa NortaRel su un altro PC per testare.",
            ["SearchingId"] = "Ricerca {0}...",
            ["IdNotFound"] = "ID {0} non trovato o offline.",
            ["InvalidServerResponse"] = "Risposta non valida dal server.",
            ["DirectoryLookupFailed"] = "Consultazione directory fallita: {0}",
            ["ConnectionFailed"] = "Connessione fallita: {0}",
            ["ConnectingViaWebrtc"] = "Connessione a {0}...",
            ["PeerBusy"] = "Il client è occupato in un'altra sessione. Riprova tra un istante.",
            ["PeerConnectFailed"] = "Connessione fallita. L'altro PC deve essere online.",
            ["PeerConnectFailedUdpBlocked"] = "Connessione bloccata. Controlla rete/antivirus/firewall.",
            ["PeerConnectFailedSymmetric"] = "Rete restrittiva. Prova un’altra rete (4G/5G).",
            ["DropSendingFiles"] = "Invio di {0} file...",
            ["DropFilesSent"] = "{0} file inviato/i a {1}!",
            ["Reconnecting"] = "Riconnessione... ({0}/{1})",
            ["HostNotResponding"] = "PC remoto non risponde (spento?)",
            ["HostUpdating"] = "PC remoto in aggiornamento... attesa ({0}s)",
            ["ConnectedOpeningViewer"] = "Connesso! Apertura visualizzatore...",
            ["SharingScreenWith"] = "Condivisione dello schermo con {0}...",
            ["ReceivingConnectionFrom"] = "Ricezione connessione da {0}...",
            ["IdCopied"] = "ID copiato: {0}",
            ["ErrorCopyId"] = "Errore nella copia dell'ID (agent non disponibile)",
            ["ErrorCopyEmail"] = "Errore nella copia dell'email (agent non disponibile)",
            ["OpeningBrowser"] = "Apertura browser...",
            ["BrowserErrorOpen"] = "Errore nell'apertura del browser: {0}",
            ["ErrorGeneric"] = "Errore: {0}",
            ["DownloadingUpdate"] = "Download aggiornamento...",
            ["DownloadingPct"] = "Download... {0}%",
            ["UpdateBlockedActiveSession"] = "Chiudi le sessioni remote che stai controllando prima di aggiornare.",
            ["UpdateWillDisconnectRemote"] = "La connessione remota verrà interrotta per l’aggiornamento. NortaRel si riaprirà automaticamente.\n\nContinuare?",
            ["UpdateFailed"] = "Aggiornamento fallito.",
            ["CheckUpdateLink"] = "Verifica aggiornamenti",
            ["CheckingUpdate"] = "Verifica aggiornamenti in corso...",
            ["AlreadyLatestVersion"] = "Hai già la versione più recente ({0})",
            ["UpdateCheckFailed"] = "Impossibile verificare gli aggiornamenti. Riprova.",
            ["NewVersionAvailable"] = "Nuova versione disponibile: {0}\n\nAggiornare ora?",
            ["MandatoryUpdate"] = "Aggiornamento obbligatorio: {0}\n\nÈ necessario aggiornare per continuare a usare NortaRel.",
            ["MandatoryUpdateFailed"] = "Impossibile completare l'aggiornamento. L'app verrà chiusa. Riprova.",
            ["UpdateRequiredToConnect"] = "Aggiornamento necessario per connettersi. Download della nuova versione...",
            ["NatCompatible"] = "Rete compatibile",
            ["NatSymmetric"] = "Rete limitata - P2P possibile",
            ["NatUdpBlocked"] = "Connessione bloccata - controlla rete/antivirus/firewall",
            ["NatUnknown"] = "Rete instabile - riconnessione",
            ["NetDiagTitle"] = "Diagnostica di Rete",
            ["NetDiagCopyBtn"] = "Copia per inviare al supporto",
            ["NetDiagCopiedMsg"] = "Diagnostica copiata!",
            ["NetDiagHelp"] = "Se la connessione non funziona, copia queste info e inviale al supporto: support@helpdesk.example",
            ["Close"] = "Chiudi",
            ["NatInterpOk"] = "Rete OK per connessione diretta tra i PC.",
            ["NatInterpSymmetric"] = "La porta esterna cambia tra server STUN. Questo non dimostra CGNAT o impossibilita del P2P. NortaRel prova UDP e TCP diretti; in caso di errore prova un altra rete o richiedi IP pubblico.",
            ["NatInterpUdpBlocked"] = "Il firewall sta bloccando UDP in uscita.\nSoluzione: consentire UDP nel firewall o provare in un’altra rete.",
            ["NatInterpUnknown"] = "Impossibile determinare il tipo di rete. Prova a riaprire l’app.",
            ["LicenseTrial"] = "Prova - {0} giorno(i) rimanenti",
            ["LicenseLicensed"] = "Con licenza: {0}  ·  {1}  ·  {2} giorno(i)",
            ["LicenseNone"] = "Nessuna licenza valida",
            ["LicenseDialogTitle"] = "Licenza",
            ["LicenseDialogHeader"] = "Inserire la chiave di licenza",
            ["LicenseDialogBody"] = "Incolla la tua chiave qui sotto. Se non ne hai una, clicca su Acquista.",
            ["Buy"] = "Acquista",
            ["Cancel"] = "Annulla",
            ["Activate"] = "Attiva",
            ["LicenseActivated"] = "Licenza attivata con successo!",
            ["LicenseActivationFailed"] = "Attivazione licenza fallita: {0}",
            ["ChatTitle"] = "Chat - NortaRel",
            ["ChatLive"] = "Chat dal vivo",
            ["ChatSenderMe"] = "Tu",
            ["ChatSenderPeer"] = "Altro lato",
            ["RecentToday"] = "oggi",
            ["RecentYesterday"] = "ieri",
            ["TrayOpen"] = "Apri",
            ["TrayExit"] = "Esci",
            ["ChatPlaceholder"] = "Scrivi un messaggio...",
            ["ChatSend"] = "Invia",
            ["ChatMinimize"] = "Riduci a icona",
            ["ChatClose"] = "Chiudi",
            ["ChatSessionEnded"] = "Sessione terminata",
            ["ChatSessionEndedInputHint"] = "Sessione terminata - chat non disponibile",
            ["ChatSessionEndedAt"] = "--- Sessione terminata alle {0} ---",
            ["FtTitle"] = "NortaRel - File",
            ["FtHeader"] = "Trasferimento File",
            ["FtMyPc"] = "Il mio PC",
            ["FtRemotePc"] = "PC Remoto",
            ["FtDesktop"] = "Desktop",
            ["FtDocs"] = "Doc",
            ["FtDownloads"] = "Down",
            ["FtDrives"] = "Dischi",
            ["FtReady"] = "Pronto",
            ["FtBack"] = "Indietro",
            ["FtDownloadFromRemote"] = "Scarica dal remoto",
            ["FtUploadToRemote"] = "Invia al remoto",
            ["FtTooltipDesktop"] = "Desktop",
            ["FtTooltipDocuments"] = "Documenti",
            ["FtTooltipDownloads"] = "Download",
            ["FtTooltipMyComputer"] = "Il mio computer",
            ["FtTooltipRemoteComputer"] = "Computer remoto",
            ["FtNoFilesFound"] = "Nessun file trovato",
            ["FtSelectToDownload"] = "Seleziona file o cartelle da scaricare",
            ["FtSelectToUpload"] = "Seleziona file o cartelle da inviare",
            ["FtDownloadingFolders"] = "Download delle cartelle...",
            ["FtDownloadComplete"] = "Download completato!",
            ["FtUploadComplete"] = "Invio completato!",
            ["FtErrorOpenFiles"] = "Errore nell'apertura dei file: {0}",
            ["FtDownloadingFile"] = "Scaricamento {0}...",
            ["FtResumingFile"] = "Ripresa di {0}...",
            ["FtDownloadIncomplete"] = "Download di {0} incompleto ({1}) - riconnettiti per continuare",
            ["FtUploadInterrupted"] = "Connessione caduta - invio interrotto ({0}/{1} file inviati)",
            ["FtUploadIncomplete"] = "Invio di {0} incompleto ({1}) - file scartato sul PC remoto",
            ["FtSelectConcreteFolder"] = "Seleziona un disco o una cartella di destinazione",
            ["FtTransferBusy"] = "Attendere il completamento del trasferimento in corso",
            ["FtMinimize"] = "Riduci",
            ["FtCalculatingTotal"] = "Calcolo della dimensione totale del trasferimento...",
            ["FtRemaining"] = "Rimanente",
            ["FtEta"] = "Tempo restante",
            ["FtFileCounter"] = "File {0}/{1}",
            ["FtPathMyComputer"] = "Il mio computer",
            ["FtPathRemoteComputer"] = "Computer remoto",
            ["FtErrorGeneric"] = "Errore: {0}",
            ["FtIoErrorDownload"] = "Errore I/O durante il download: {0}",
            ["FtSendingItem"] = "Invio ({0}/{1}) {2}...",
            ["FtTimeoutItem"] = "Timeout: {0}",
            ["FtSentTotal"] = "{0} file inviati!",
            ["FileSendingNameSize"] = "Invio di {0} ({1} KB)...",
            ["FileSent"] = "Inviato: {0}",
            ["FileReceived"] = "Ricevuto: {0}",
            ["FileSendError"] = "Errore di invio: {0}",
            ["ViewerTitle"] = "NortaRel Visualizzatore",
            ["ViewerWaitingRemote"] = "In attesa dello schermo remoto...",
            ["ViewerConnected"] = "Connesso",
            ["ViewerConnectedTo"] = "Connesso a {0}",
            ["ViewerReconnecting"] = "Riconnessione...",
            ["ViewerReconnected"] = "Riconnesso",
            ["ViewerRemoteEnded"] = "La connessione con il computer remoto è terminata.",
            ["ViewerFps"] = "0 FPS",
            ["ViewerMonitor"] = "Monitor",
            ["ViewerMonitorPrimary"] = "(principale)",
            ["ViewerLoadingMonitors"] = "Caricamento monitor...",
            ["ViewerCtrlAltDel"] = "Invia Ctrl+Alt+Canc all'host",
            ["ViewerFiles"] = "Trasferimento file",
            ["ViewerChat"] = "Chat",
            ["ViewerSwitchMonitor"] = "Cambia monitor (Ctrl+1, Ctrl+2, ...)",
            ["ViewerFullscreen"] = "Schermo intero",
            ["ViewerExitFullscreen"] = "Esci da schermo intero",
            ["ViewerFullscreenTip"] = "Schermo intero (F11). A schermo intero, porta il mouse in alto per vedere la barra.",
            ["ViewerAudioToggle"] = "Attiva/disattiva audio dell'host",
            ["ViewerAudioVolume"] = "Volume audio ricevuto",
            ["ViewerMicToggle"] = "Attiva/disattiva microfono (la tua voce va all'host)",
            ["ViewerAudioOn"] = "● Audio ON",
            ["ViewerAudioOff"] = "○ Audio OFF",
            ["ViewerMicOn"] = "● Mic ON",
            ["ViewerMicOff"] = "○ Mic OFF",
            ["LanguageLabel"] = "Lingua",
            ["FtUnavailable"] = "Trasferimento non disponibile",
            ["CrTcpFallback"] = "Percorso instabile rilevato - connessione tramite percorso alternativo (TCP)...",
            ["CrCaptureLost"] = "Cattura dello schermo interrotta. Sessione mantenuta...",
            ["CrCaptureRestarting"] = "Riavvio della cattura dello schermo...",
            ["CrCaptureRestartingAttempt"] = "Riavvio della cattura dello schermo (tentativo {0})...",
            ["CrCaptureRestored"] = "Cattura ripristinata. In attesa della nuova immagine...",
            ["ViewerOnlyOneMonitor"] = "(rilevato solo 1 monitor)",
            ["PathDisconnected"] = "disconnesso",
            ["PathP2PDirect"] = "P2P diretto",
            ["PathP2PTcpDirect"] = "P2P TCP diretto",
            ["PathP2PUdpDirect"] = "P2P UDP diretto",
            ["PathP2PUdpStun"] = "P2P UDP STUN",
            ["PathP2PUdpLan"] = "P2P UDP LAN",
        };
    }

    /// <summary>
    /// Portuguese table, in the same key order as the Italian one. Several entries, such as
    /// PeerConnectFailed and its two variants and NatSymmetric, are worded differently rather than
    /// translated line for line. Changing the wording in one table does not carry over to the
    /// other.
    /// </summary>
    internal static class LangPT
    {
        /// <summary>
        /// Keys must match the ids used elsewhere exactly, and a new entry added here also needs
        /// adding to the Italian table. A template with more placeholders than the caller supplies
        /// makes String.Format throw FormatException. Keep the placeholder count for each key equal
        /// across both tables; LicenseLicensed uses {0}, {1} and {2} in both.
        /// </summary>
        public static readonly Dictionary<string, string> Dict = new()
        {
            ["P2P"] = "P2P",
            ["LoadingDots"] = "Carregando...",
            ["InsertKey"] = "Inserir chave",
            ["ChangeKey"] = "Trocar chave",
            ["YourIdLabel"] = "SEU ID (envie ao outro PC)",
            ["Copy"] = "Copiar",
            ["CheckingNetwork"] = "Verificando rede...",
            ["OtherPcIdLabel"] = "ID DO OUTRO PC",
            ["Connect"] = "Conectar",
            ["Recents"] = "RECENTES",
            ["Starting"] = "Iniciando...",
            ["Support"] = "Suporte: ",
            ["BuyLicense"] = "Comprar licença",
            ["CopyEmail"] = "Copiar email",
            ["NatTooltip"] = "Verifica se sua rede permite conexão direta entre os PCs.",
            ["MicShareOn"] = "Microfone: ativado",
            ["MicShareOff"] = "Microfone: desativado",
            ["MicShareTooltip"] = "Quando ativado, quem acessa este PC ouve o seu microfone. Clique para ativar/desativar. O som do sistema continua normal.",
            ["AudioMenuButton"] = "Áudio",
            ["NatPairIncompatible"] = "Os dois PCs mostraram NAT restritivo no teste rapido. Tentando P2P direto mesmo assim. Se falhar, experimente outra rede em um dos PCs.",
            ["VerifyingLicense"] = "Verificando licença...",
            ["ValidatingLicense"] = "Validando licença...",
            ["ReadyPasteId"] = "Pronto. Cole o ID do outro PC para conectar.",
            ["ReadyWithId"] = "Pronto. Seu ID: {0}",
            ["ReadyNoStun"] = "Pronto (sem STUN). Seu ID: {0}",
            ["HostModeExpired"] = "Modo host (licença expirada). Seu ID: {0}",
            ["PreparingConnection"] = "Preparando conexão...",
            ["StunFailed"] = "Falha STUN. Verifique conexão de internet.",
            ["LicenseInvalidConnect"] = "Licença inválida. Insira uma chave para conectar.",
            ["ExpiredConnectBlocked"] = "Licença expirada. Renove para conectar a outros computadores.",
            ["HostModeBadge"] = "Modo host (licença expirada)",
            ["TypeFullId"] = "Digite o ID completo do outro PC (9 dígitos).",
            ["CannotConnectSelf"] = "Voce nao pode conectar a si mesmo. Instale o NortaRel em outro PC para testar.",
            ["SearchingId"] = "Procurando {0}...",
            ["IdNotFound"] = "ID {0} não encontrado ou offline.",
            ["InvalidServerResponse"] = "Resposta inválida do servidor.",
            ["DirectoryLookupFailed"] = "Falha ao consultar diretório: {0}",
            ["ConnectionFailed"] = "Falha de conexão: {0}",
            ["ConnectingViaWebrtc"] = "Conectando a {0}...",
            ["PeerBusy"] = "Cliente está ocupado em outra sessão. Tente novamente em instantes.",
            ["PeerConnectFailed"] = "O computador respondeu, mas a conexão P2P direta não foi estabelecida. Tente novamente ou troque de rede.",
            ["PeerConnectFailedUdpBlocked"] = "A rede ou o firewall bloqueou o tráfego UDP necessário para a conexão P2P direta.",
            ["PeerConnectFailedSymmetric"] = "O tipo de NAT não permitiu P2P direto. Tente outra rede; o NortaRel não usa relay.",
            ["DropSendingFiles"] = "Enviando {0} arquivo(s)...",
            ["DropFilesSent"] = "{0} arquivo(s) enviado(s) para {1}!",
            ["Reconnecting"] = "Reconectando... ({0}/{1})",
            ["HostNotResponding"] = "PC remoto sem resposta (desligado?)",
            ["HostUpdating"] = "PC remoto atualizando... aguardando ({0}s)",
            ["ConnectedOpeningViewer"] = "Conectado! Abrindo viewer...",
            ["SharingScreenWith"] = "Compartilhando sua tela com {0}...",
            ["ReceivingConnectionFrom"] = "Recebendo conexão de {0}...",
            ["IdCopied"] = "ID copiado: {0}",
            ["ErrorCopyId"] = "Erro ao copiar ID (agent indisponível)",
            ["ErrorCopyEmail"] = "Erro ao copiar email (agent indisponível)",
            ["OpeningBrowser"] = "Abrindo navegador...",
            ["BrowserErrorOpen"] = "Erro ao abrir navegador: {0}",
            ["ErrorGeneric"] = "Erro: {0}",
            ["DownloadingUpdate"] = "Baixando atualização...",
            ["DownloadingPct"] = "Baixando... {0}%",
            ["UpdateBlockedActiveSession"] = "Feche os acessos remotos que você está controlando antes de atualizar.",
            ["UpdateWillDisconnectRemote"] = "A conexão remota será encerrada para atualizar. O NortaRel abrirá novamente automaticamente.\n\nContinuar?",
            ["UpdateFailed"] = "Falha na atualização.",
            ["CheckUpdateLink"] = "Verificar atualização",
            ["CheckingUpdate"] = "Verificando atualização...",
            ["AlreadyLatestVersion"] = "Você já está na versão mais recente ({0})",
            ["UpdateCheckFailed"] = "Não foi possível verificar atualizações. Tente novamente.",
            ["NewVersionAvailable"] = "Nova versão disponível: {0}\n\nAtualizar agora?",
            ["MandatoryUpdate"] = "Atualização obrigatória: {0}\n\nVocê precisa atualizar para continuar usando o NortaRel.",
            ["MandatoryUpdateFailed"] = "Não foi possível atualizar. O aplicativo será fechado. Tente novamente.",
            ["UpdateRequiredToConnect"] = "Atualização necessária para conectar. Baixando nova versão...",
            ["NatCompatible"] = "Rede compatível",
            ["NatSymmetric"] = "Rede restritiva - P2P pode funcionar",
            ["NatUdpBlocked"] = "Conexão bloqueada - verifique rede/antivírus/firewall",
            ["NatUnknown"] = "Rede instavel - reconectando",
            ["NetDiagTitle"] = "Diagnóstico da Rede",
            ["NetDiagCopyBtn"] = "Copiar para enviar ao suporte",
            ["NetDiagCopiedMsg"] = "Diagnóstico copiado!",
            ["NetDiagHelp"] = "Se a conexao nao estiver funcionando, copie estas informacoes e envie ao suporte: support@helpdesk.example",
            ["Close"] = "Fechar",
            ["NatInterpOk"] = "Rede OK para conexao direta entre os PCs.",
            ["NatInterpSymmetric"] = "O mapeamento de porta variou entre servidores STUN. Isso nao prova CGNAT nem impossibilidade de P2P. O NortaRel tenta conexao direta UDP e TCP; se falhar, tente outra rede ou solicite IP publico ao provedor.",
            ["NatInterpUdpBlocked"] = "O firewall esta bloqueando UDP de saida.\nSolucao: liberar UDP no firewall ou tentar em outra rede.",
            ["NatInterpUnknown"] = "Nao foi possivel determinar o tipo de rede. Tente reabrir o aplicativo.",
            ["LicenseTrial"] = "Trial - {0} dia(s) restantes",
            ["LicenseLicensed"] = "Licenciado: {0}  ·  {1}  ·  {2} dia(s)",
            ["LicenseNone"] = "Sem licença válida",
            ["LicenseDialogTitle"] = "Licença",
            ["LicenseDialogHeader"] = "Inserir chave de licença",
            ["LicenseDialogBody"] = "Cole sua chave abaixo. Se não tiver, clique em Comprar.",
            ["Buy"] = "Comprar",
            ["Cancel"] = "Cancelar",
            ["Activate"] = "Ativar",
            ["LicenseActivated"] = "Licença ativada com sucesso!",
            ["LicenseActivationFailed"] = "Falha ao ativar licença: {0}",
            ["ChatTitle"] = "Chat - NortaRel",
            ["ChatLive"] = "Chat ao vivo",
            ["ChatSenderMe"] = "Você",
            ["ChatSenderPeer"] = "Outro lado",
            ["RecentToday"] = "hoje",
            ["RecentYesterday"] = "ontem",
            ["TrayOpen"] = "Abrir",
            ["TrayExit"] = "Sair",
            ["ChatPlaceholder"] = "Digite uma mensagem...",
            ["ChatSend"] = "Enviar",
            ["ChatMinimize"] = "Minimizar",
            ["ChatClose"] = "Fechar",
            ["ChatSessionEnded"] = "Sessão encerrada",
            ["ChatSessionEndedInputHint"] = "Sessão encerrada - chat indisponível",
            ["ChatSessionEndedAt"] = "--- Sessão encerrada às {0} ---",
            ["FtTitle"] = "NortaRel - Arquivos",
            ["FtHeader"] = "Transferência de Arquivos",
            ["FtMyPc"] = "Meu PC",
            ["FtRemotePc"] = "PC Remoto",
            ["FtDesktop"] = "Desktop",
            ["FtDocs"] = "Docs",
            ["FtDownloads"] = "Down",
            ["FtDrives"] = "Drives",
            ["FtReady"] = "Pronto",
            ["FtBack"] = "Voltar",
            ["FtDownloadFromRemote"] = "Baixar do remoto",
            ["FtUploadToRemote"] = "Enviar para remoto",
            ["FtTooltipDesktop"] = "Desktop",
            ["FtTooltipDocuments"] = "Documentos",
            ["FtTooltipDownloads"] = "Downloads",
            ["FtTooltipMyComputer"] = "Meu Computador",
            ["FtTooltipRemoteComputer"] = "Computador Remoto",
            ["FtNoFilesFound"] = "Nenhum arquivo encontrado",
            ["FtSelectToDownload"] = "Selecione arquivos ou pastas para baixar",
            ["FtSelectToUpload"] = "Selecione arquivos ou pastas para enviar",
            ["FtDownloadingFolders"] = "Baixando pastas...",
            ["FtDownloadComplete"] = "Download completo!",
            ["FtUploadComplete"] = "Envio completo!",
            ["FtErrorOpenFiles"] = "Erro ao abrir arquivos: {0}",
            ["FtDownloadingFile"] = "Baixando {0}...",
            ["FtResumingFile"] = "Retomando {0}...",
            ["FtDownloadIncomplete"] = "Download de {0} incompleto ({1}) - reconecte para continuar",
            ["FtUploadInterrupted"] = "Conexão caiu - envio interrompido ({0}/{1} arquivos enviados)",
            ["FtUploadIncomplete"] = "Envio de {0} incompleto ({1}) - arquivo descartado no remoto",
            ["FtSelectConcreteFolder"] = "Selecione uma unidade ou pasta de destino",
            ["FtTransferBusy"] = "Aguarde a transferência atual terminar",
            ["FtMinimize"] = "Minimizar",
            ["FtCalculatingTotal"] = "Calculando o tamanho total da transferência...",
            ["FtRemaining"] = "Falta",
            ["FtEta"] = "Tempo restante",
            ["FtFileCounter"] = "Arquivo {0}/{1}",
            ["FtPathMyComputer"] = "Meu Computador",
            ["FtPathRemoteComputer"] = "Computador Remoto",
            ["FtErrorGeneric"] = "Erro: {0}",
            ["FtIoErrorDownload"] = "Erro de E/S no download: {0}",
            ["FtSendingItem"] = "Enviando ({0}/{1}) {2}...",
            ["FtTimeoutItem"] = "Timeout: {0}",
            ["FtSentTotal"] = "Enviado(s) {0} arquivo(s)!",
            ["FileSendingNameSize"] = "Enviando {0} ({1} KB)...",
            ["FileSent"] = "Enviado: {0}",
            ["FileReceived"] = "Recebido: {0}",
            ["FileSendError"] = "Erro ao enviar: {0}",
            ["ViewerTitle"] = "NortaRel Viewer",
            ["ViewerWaitingRemote"] = "Aguardando tela remota...",
            ["ViewerConnected"] = "Conectado",
            ["ViewerConnectedTo"] = "Conectado a {0}",
            ["ViewerReconnecting"] = "Reconectando...",
            ["ViewerReconnected"] = "Reconectado",
            ["ViewerRemoteEnded"] = "A conexão com o computador remoto foi encerrada.",
            ["ViewerFps"] = "0 FPS",
            ["ViewerMonitor"] = "Monitor",
            ["ViewerMonitorPrimary"] = "(principal)",
            ["ViewerLoadingMonitors"] = "Carregando monitores...",
            ["ViewerCtrlAltDel"] = "Enviar Ctrl+Alt+Del pro host",
            ["ViewerFiles"] = "Transferência de arquivos",
            ["ViewerChat"] = "Chat",
            ["ViewerSwitchMonitor"] = "Trocar de monitor (Ctrl+1, Ctrl+2, ...)",
            ["ViewerFullscreen"] = "Tela cheia",
            ["ViewerExitFullscreen"] = "Sair da tela cheia",
            ["ViewerFullscreenTip"] = "Tela cheia (F11). Na tela cheia, encoste o mouse no topo para ver a barra.",
            ["ViewerAudioToggle"] = "Ligar/desligar áudio do host",
            ["ViewerAudioVolume"] = "Volume do áudio recebido",
            ["ViewerMicToggle"] = "Ligar/desligar microfone (sua voz vai pro host)",
            ["ViewerAudioOn"] = "● Áudio ON",
            ["ViewerAudioOff"] = "○ Áudio OFF",
            ["ViewerMicOn"] = "● Mic ON",
            ["ViewerMicOff"] = "○ Mic OFF",
            ["LanguageLabel"] = "Idioma",
            ["FtUnavailable"] = "Transferência indisponível",
            ["CrTcpFallback"] = "Rota instável detectada - conectando por caminho alternativo (TCP)...",
            ["CrCaptureLost"] = "Captura da tela interrompida. Mantendo a sessão...",
            ["CrCaptureRestarting"] = "Reiniciando captura da tela...",
            ["CrCaptureRestartingAttempt"] = "Reiniciando captura da tela (tentativa {0})...",
            ["CrCaptureRestored"] = "Captura restaurada. Aguardando a nova imagem...",
            ["ViewerOnlyOneMonitor"] = "(somente 1 monitor detectado)",
            ["PathDisconnected"] = "desconectado",
            ["PathP2PDirect"] = "P2P direto",
            ["PathP2PTcpDirect"] = "P2P TCP direto",
            ["PathP2PUdpDirect"] = "P2P UDP direto",
            ["PathP2PUdpStun"] = "P2P UDP STUN",
            ["PathP2PUdpLan"] = "P2P UDP LAN",
        };
    }

    /// <summary>
    /// Serviço de internacionalização (i18n) do NortaRel.
    /// Suporta PT, EN, ES, FR, DE, IT e ZH. Auto-detecta idioma do Windows;
    /// preferência é persistida em %LOCALAPPDATA%\NortaRel\language.json.
    /// </summary>
    internal static class LanguageService
    {
        /// <summary>
        /// Underlying values run from PT = 0 to ZH = 6 in declaration order. The saved file stores
        /// the member name, not the number. Renaming a member would therefore make older saved
        /// files fail to parse and fall back to detection.
        /// </summary>
        public enum Lang { PT, EN, ES, FR, DE, IT, ZH }

        /// <summary>Dispara após troca de idioma.</summary>
        public static event Action? LanguageChanged;

        /// <summary>Idioma atual. Setado por Initialize() na startup e por
        /// SetLanguage() quando o usuário trocar de idioma.</summary>
        public static Lang Current { get; private set; } = Lang.PT;

        /// <summary>
        /// Computed once, during static initialization of the class. Every Initialize and Save call
        /// in the process therefore reads and writes the same file.
        /// </summary>
        private static readonly string _filePath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "NortaRel", "language.json");

        /// <summary>Lê idioma salvo; se não há arquivo, auto-detecta do Windows.</summary>
        public static void Initialize()
        {
            // Read, permission and JSON parse failures are swallowed here so that a bad preference
            // file does not stop startup. Control then falls through to system detection below.
            try
            {
                // With no file yet, either on a first run or because no Save has succeeded, the
                // code goes straight to detection.
                if (File.Exists(_filePath))
                {
                    // Reads the whole file. A file locked by another process throws IOException,
                    // and denied permissions throw UnauthorizedAccessException; both are caught
                    // below.
                    string json = File.ReadAllText(_filePath);
                    // Malformed or empty content throws JsonException here, which is caught. The
                    // using declaration disposes the document when the block ends, which releases
                    // the buffers it rented.
                    using var doc = JsonDocument.Parse(json);
                    // Three checks must all pass: the root has a lang property, its text parses as
                    // a Lang, and the result is a real member. TryParse without ignoreCase is
                    // case-sensitive, so "IT" parses but "it" does not, and a JSON null yields a
                    // null string and fails. Numeric text parses too: "3" gives DE. "42" parses to
                    // an undefined value that IsDefined rejects, so the code falls back to
                    // detection.
                    if (doc.RootElement.TryGetProperty("lang", out var lp)
                        && Enum.TryParse<Lang>(lp.GetString(), out var saved)
                        && Enum.IsDefined(saved))
                    {
                        // Set directly rather than through SetLanguage. No LanguageChanged event
                        // fires and the file is not rewritten during startup.
                        Current = saved;
                        // Returning here stops the detection step below from overriding the saved
                        // choice.
                        return;
                    }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            catch (JsonException) { }

            // Reached when there is no file, it could not be read or parsed, or its value was
            // unusable. The detected language is not saved, so detection runs again at every start
            // until the user picks a language through SetLanguage.
            Current = DetectFromSystem();
        }

        /// <summary>
        /// Maps the UI language to a Lang by its two-letter code and ignores the region. pt-BR and
        /// pt-PT both give PT, zh-TW gives ZH, and an unlisted language such as ja gives EN.
        /// </summary>
        private static Lang DetectFromSystem()
        {
            // CultureInfo.CurrentUICulture reflete o idioma de UI do usuario no Windows.
            try
            {
                // The invariant culture reports "iv" here, which the switch sends to English.
                string tag = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                // Only lowercase codes are matched, which is the form TwoLetterISOLanguageName
                // returns. The discard arm makes English the result for every language without its
                // own case.
                return tag switch
                {
                    "pt" => Lang.PT,
                    "en" => Lang.EN,
                    "es" => Lang.ES,
                    "fr" => Lang.FR,
                    "de" => Lang.DE,
                    "it" => Lang.IT,
                    "zh" => Lang.ZH,
                    _ => Lang.EN
                };
            }
            catch (CultureNotFoundException) { return Lang.EN; }
        }

        /// <summary>Troca o idioma, persiste a escolha e notifica as janelas abertas.</summary>
        public static void SetLanguage(Lang lang)
        {
            // Skipping an unchanged choice avoids a pointless file write. It also stops windows
            // from rebuilding their text when the user reselects the current language.
            if (Current == lang)
                return;
            // Current must change before Save, because Save writes Current. It must also change
            // before the event, so handlers that read Current see the new language.
            Current = lang;
            // Save swallows I/O and permission errors. A failed write still leaves the new
            // language active for this session, but it reverts to the old saved or detected one at
            // the next start.
            Save();
            // Handlers run synchronously on the caller's thread. An exception from one handler
            // skips the remaining handlers and propagates out of SetLanguage, after Current and
            // the file have already been updated.
            LanguageChanged?.Invoke();
        }

        /// <summary>
        /// Persists Current as a JSON object such as {"lang":"IT"}. The enum name is used so that
        /// Initialize's TryParse can read it back.
        /// </summary>
        private static void Save()
        {
            // Only IOException and UnauthorizedAccessException are caught, matching the failures
            // Initialize tolerates when reading.
            try
            {
                // The NortaRel folder may not exist on first save, so it is created here.
                // CreateDirectory does nothing when the folder already exists. GetDirectoryName
                // returns null only for a root path, and this path always ends in a file under a
                // NortaRel folder.
                string? dir = Path.GetDirectoryName(_filePath);
                if (dir != null) Directory.CreateDirectory(dir);
                // Writing to a sibling temporary file first means the real file is only ever
                // replaced whole. If the process dies mid-write, language.json still holds the
                // previous complete choice.
                string tmp = _filePath + ".tmp";
                // The anonymous type's property name, lang, becomes the JSON key Initialize looks
                // for. Current.ToString() gives the member name, so Lang.FR is written as "FR".
                // WriteAllText overwrites any .tmp file left behind by an earlier failed move.
                File.WriteAllText(tmp, JsonSerializer.Serialize(new { lang = Current.ToString() }));
                // Passing true lets the move replace an existing file. Without it, every save
                // after the first would throw IOException, the error would be swallowed, and the
                // old language would stay on disk.
                File.Move(tmp, _filePath, true);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        /// <summary>
        /// Pairs a Lang with the name shown to the user. ToString returns Display, so a list or
        /// combo box holding these objects shows the native name without any display-member
        /// setting.
        /// </summary>
        public sealed class LangEntry
        {
            /// <summary>
            /// Init-only, so an entry cannot be pointed at another language after it is created.
            /// </summary>
            public Lang Code { get; init; }
            /// <summary>
            /// Defaults to an empty string rather than null, so ToString does not return null even
            /// for an entry created without a Display.
            /// </summary>
            public string Display { get; init; } = "";
            public override string ToString() => Display;
        }

        /// <summary>
        /// Holds one entry per Lang member, in the enum's order. Names are in their own language so
        /// users can find theirs whatever the current UI language. Because the order matches,
        /// All[(int)Current] gives the entry for Current: IT is 5, and All[5] is Italiano. The
        /// property has no setter, but any caller can still replace the array's slots.
        /// </summary>
        public static LangEntry[] All { get; } = new[]
        {
            new LangEntry { Code = Lang.PT, Display = "Português" },
            new LangEntry { Code = Lang.EN, Display = "English" },
            new LangEntry { Code = Lang.ES, Display = "Español" },
            new LangEntry { Code = Lang.FR, Display = "Français" },
            new LangEntry { Code = Lang.DE, Display = "Deutsch" },
            new LangEntry { Code = Lang.IT, Display = "Italiano" },
            new LangEntry { Code = Lang.ZH, Display = "中文" },
        };
    }
}
